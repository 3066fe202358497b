/*
 * Wraps a log4net logger obtained for a given type: each level method checks that the level is
 * enabled before logging, and passes the exception only when one is supplied. GetXML turns any
 * object into an XML string through XmlSerializer, without the XML declaration, namespace
 * declarations or indentation.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// Custom log4net interface to aid in logging with XStreamDesktop.
    /// </summary>
    public class notLog4Net
    {
        private log4net.ILog _log;

        public notLog4Net(Type type)
        {
            // The logger is named after the type passed in, so each owning class logs under its
            // own name.
            _log = log4net.LogManager.GetLogger(type);
        }

        /// <summary>
        /// The same pattern repeats for Warn, Error, Fatal and Debug: a null exception uses the
        /// single-argument overload.
        /// </summary>
        public void Info(object message, Exception exception = null)
        {
            if (_log.IsInfoEnabled)
            {
                if (exception != null)
                {
                    _log.Info(message, exception);
                }
                else
                {
                    _log.Info(message);
                }
            }
        }

        public void Warn(object message, Exception exception = null)
        {
            if (_log.IsWarnEnabled)
            {
                if (exception != null)
                {
                    _log.Warn(message, exception);
                }
                else
                {
                    _log.Warn(message);
                }
            }
        }

        public void Error(object message, Exception exception = null)
        {
            if (_log.IsErrorEnabled)
            {
                if (exception != null)
                {
                    _log.Error(message, exception);
                }
                else
                {
                    _log.Error(message);
                }
            }
        }

        public void Fatal(object message, Exception exception = null)
        {
            if (_log.IsFatalEnabled)
            {
                if (exception != null)
                {
                    _log.Fatal(message, exception);
                }
                else
                {
                    _log.Fatal(message);
                }
            }
        }

        public void Debug(object message, Exception exception = null)
        {
            if (_log.IsDebugEnabled)
            {
                if (exception != null)
                {
                    _log.Debug(message, exception);
                }
                else
                {
                    _log.Debug(message);
                }
            }
        }

        public string GetXML(object obj)
        {
            string strOut = string.Empty;

            // The runtime type is serialized, so a derived object keeps its own members; a null
            // obj throws at GetType.
            Type type = obj.GetType();
            XmlSerializer serializer = new XmlSerializer(type);
            // Mapping the empty prefix to the empty namespace keeps XmlSerializer from adding its
            // default xmlns:xsi and xmlns:xsd attributes to the root.
            XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();

            //Remove namespaces
            nameSpace.Add("", "");

            System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
            settings.Indent = false;
            settings.OmitXmlDeclaration = true;

            using (Utf8StringWriter textWriter = new Utf8StringWriter())
            using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(textWriter, settings))
            {
                // Serialize using the custom writer
                serializer.Serialize(xmlWriter, obj, nameSpace);
                // Convert to a string
                strOut = textWriter.ToString();
            }

            return strOut;
        }

        /// <summary>
        /// Reports UTF-8 as its encoding instead of StringWriter's UTF-16; the text itself stays a
        /// .NET string.
        /// </summary>
        private class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
