/*
 * Maps a "Thresholds" collection in a configuration section to typed elements, each carrying a
 * processor-percentage limit and a memory limit for a domain name. ThresholdsCollection builds
 * ThresholdElement objects as the configuration system reads entries and keys them by Domain. Its
 * enumerator and indexer read entries by position through BaseGet.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;

namespace LordeVan.XStream.Library.Tools {
	public class DomainThresholds : ConfigurationSection {

		[ConfigurationProperty("Thresholds")]
		public ThresholdsCollection Thresholds {
			get { return (ThresholdsCollection)base["Thresholds"]; }
		}
	}

	[ConfigurationCollection(typeof(ThresholdElement))]
	public class ThresholdsCollection : ConfigurationElementCollection, IEnumerable<ThresholdElement> {
		protected override ConfigurationElement CreateNewElement() {
			return new ThresholdElement();
		}

		/// <summary>
		/// Domain is the element key, so entries are identified by domain name.
		/// </summary>
		protected override object GetElementKey(ConfigurationElement element) {
			return ((ThresholdElement)element).Domain;
		}

		/// <summary>
		/// The new modifier hides the base non-generic enumerator so that foreach yields typed
		/// elements. Count is read once, before the loop starts.
		/// </summary>
		public new IEnumerator<ThresholdElement> GetEnumerator() {
			int count = Count;
			for (int i = 0; i < count; i++) {
				yield return BaseGet(i) as ThresholdElement;
			}
		}

		public ThresholdElement this[int idx] {
			get { return (ThresholdElement)BaseGet(idx); }
		}
	}

	public class ThresholdElement : ConfigurationElement {

		/// <summary>
		/// Domain is optional and defaults to empty, so an entry can omit it.
		/// </summary>
		[ConfigurationProperty("Domain", DefaultValue = "", IsKey = true, IsRequired = false)]
		public String Domain {
			get { return ((String)(base["Domain"])); }
			set { base["Domain"] = value; }
		}

		/// <summary>
		/// Both limit attributes are required and are read back as int.
		/// </summary>
		[ConfigurationProperty("Threshold_processorCore_PER", DefaultValue = "0", IsKey = false, IsRequired = true)]
		public int Threshold_processorCore_PER {
			get { return ((int)(base["Threshold_processorCore_PER"])); }
			set { base["Threshold_processorCore_PER"] = value; }
		}

		[ConfigurationProperty("Threshold_memorymax_MB", DefaultValue = "0", IsKey = false, IsRequired = true)]
		public int Threshold_memorymax_MB {
			get { return ((int)(base["Threshold_memorymax_MB"])); }
			set { base["Threshold_memorymax_MB"] = value; }
		}
	}
}
