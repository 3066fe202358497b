#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; prints "P passed, F failed".
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build XStream.slnx -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
# The runner sits beside the tests, so the AppDomains the engine creates (based on the runner's
# folder) find the tests' assemblies.
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/* tests/bin/Debug/net48/
# The settings the code reads from the program's config: the Apple push certificates' folder, the
# licensing service (a listener the tests start on 127.0.0.1:8088) and ImageMagick's folder.
sed -i 's|<configuration>|<configuration><configSections><sectionGroup name="applicationSettings" type="System.Configuration.ApplicationSettingsGroup, System"><section name="LordeVan.XStream.Library.Properties.Settings" type="System.Configuration.ClientSettingsSection, System"/></sectionGroup></configSections><appSettings><add key="PushNotificationsAppleCertPath" value="/tmp/xstream-certs"/><add key="nextstopLicensingProtocol" value="http"/><add key="nextstopLicensingDomain" value="127.0.0.1:8088"/></appSettings><applicationSettings><LordeVan.XStream.Library.Properties.Settings><setting name="ImageConvertPath" serializeAs="String"><value>/tmp/xstream-imagemagick</value></setting></LordeVan.XStream.Library.Properties.Settings></applicationSettings>|' tests/bin/Debug/net48/xunit.console.exe.config
out=$(cd tests/bin/Debug/net48 && MONO_IOMAP=all mono xunit.console.exe Tests.dll -noappdomain 2>&1)
rc=$?
echo "$out"
line=$(echo "$out" | grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' | tail -1)
read -r total errors failed skipped <<<"$(echo "$line" | grep -oE '[0-9]+' | tr '\n' ' ')"
if [ -z "${total:-}" ]; then echo "0 passed, 1 failed"; exit 1; fi
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
[ "$rc" -eq 0 ] && [ "$((errors + failed))" -eq 0 ]
