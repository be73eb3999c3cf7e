/*
 * Writes vault metadata into Word documents through custom document properties and document
 * variables whose names start with the CyviRel_ prefix. Options sets the formatting culture and
 * whether numbers become text first; a feature flag decides whether it reads from the Word
 * settings node or from the registry. UpdatePropertiesInWordDocument converts each vault value to
 * a type the document accepts and writes only the values that differ. The interface entry point
 * refreshes fields and saves to the destination only after a change.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;

using Aspose.Words;
using Aspose.Words.Properties;
using Microsoft.Win32;

using CyviRel.Common;
using CyviRel.Common.Definitions;
using CyviRel.Common.Settings;

using MFAPI = CyviRelAPI;

namespace CyviRel.FileMetadataSync.FileFormats
{
	public class Word : IFileUpdater
	{
		public class Options
		{
			/// <summary>
			/// Defaults are captured when an Options object is built: the calling thread's culture,
			/// and no number preconversion.
			/// </summary>
			public CultureInfo PreconversionCulture { get; set; } = Thread.CurrentThread.CurrentCulture;
			public bool PreconvertNumbers { get; set; } = false;

			public void ReadFromRegistry(string key)
			{
				RegValue regvalue;

				regvalue = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.Reg32, key, "FormattingLocale");
				if (null != regvalue)
					PreconversionCulture = CultureInfo.CreateSpecificCulture(regvalue.GetValue().ToString());

				regvalue = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.Reg32, key, "PreconvertNumbers");
				if (null != regvalue)
					PreconvertNumbers = 0 != (int)regvalue.GetValue();
			}

			public void ReadFromSettings(ImmutableNode wordSettings)
			{
				if ((wordSettings as SettingsNode).HasValue("FormattingLocale"))
					PreconversionCulture = CultureInfo.CreateSpecificCulture((wordSettings as SettingsNode).GetValue<String>("FormattingLocale", ""));

				// Unlike the locale, this is always reassigned and falls back to false when the
				// setting is absent.
				PreconvertNumbers = (wordSettings as SettingsNode).GetValue<bool>("PreconvertNumbers", false);
			}
		}

		static Word()
		{
			Aspose.Words.License license = new Aspose.Words.License();
			license.SetLicense("Aspose.Total.lic");
		}

		#region IFileUpdater implementation

		bool IFileUpdater.UpdateDocumentMetadata(MFAPI.Vault vault, MFAPI.ObjVer objver, string srcFile, string dstFile, ImmutableNode settings)
		{
			Document wordDoc = new Document(srcFile);

			bool bChanges = UpdatePropertiesInWordDocument(vault, objver, wordDoc, settings);
			if (bChanges)
			{
				// Fields are refreshed before saving so that field results computed from the
				// changed properties and variables are current.
				wordDoc.UpdateFields();
				wordDoc.Save(dstFile);
			}
			return bChanges;
		}

		IEnumerable<string> IFileUpdater.GetSupportedExtensions()
		{
			IList<string> extensions = new List<string>();

			foreach (LoadFormat format in Enum.GetValues(typeof(LoadFormat)))
			{
				if (IsMicrosoftWordFormat(format))
				{
					try
					{
						// Some load formats have no extension mapping and throw ArgumentException;
						// those are skipped instead of failing the whole list.
						extensions.Add(FileFormatUtil.LoadFormatToExtension(format));
					}
					catch (ArgumentException)
					{
					}
				}
			}

			return extensions;
		}

		#endregion

		public const String CYVIREL_REFERENCE_PREFIX = "CyviRel_";

		public static bool IsMicrosoftWordFormat(LoadFormat format)
		{
			bool res = false;
			switch (format)
			{
				case LoadFormat.Doc:
				case LoadFormat.Dot:
				case LoadFormat.DocPreWord60:

				case LoadFormat.Docx:
				case LoadFormat.Docm:
				case LoadFormat.Dotx:
				case LoadFormat.Dotm:
				case LoadFormat.FlatOpc:

				case LoadFormat.WordML:

					res = true;
					break;

				default:
					res = false;
					break;
			}
			return res;
		}

		public static bool UpdatePropertiesInWordDocument(MFAPI.Vault vault, MFAPI.ObjVer objver, Document doc, ImmutableNode settings)
		{
			DocumentProperty docprop;
			string variable;

			Options opts = new Options();

			if (FlaggedFeatures.Server.SettingsManager)
			{
				opts.ReadFromSettings((settings as SettingsNode).GetNode("Word"));
			}
			else
			{
				opts.ReadFromRegistry(string.Format("Software\\Motive\\CyviRel\\{0}\\Server\\MFServer\\VaultOptions\\{1}\\FileMetadataSync\\Word", VersionInfo.M_VERSION_STRING, vault.GetGUID()));
			}

			doc.FieldOptions.PreProcessCulture = opts.PreconversionCulture;

			CultureInfo origculture = Thread.CurrentThread.CurrentCulture;
			bool bChanges = false;

			try
			{
				// The thread culture is switched for the whole update and restored in finally,
				// even if a step throws. This makes ToString calls on the values below format with
				// the configured culture.
				Thread.CurrentThread.CurrentCulture = opts.PreconversionCulture;

				List<string> names = CollectCyviRelPropertiesInWordDocument(doc);
				if (0 < names.Count)
				{
					MFAPI.NamedValues props = vault.ObjectPropertyOperations.GetPropertiesForMetadataSync(objver, MFAPI.MFMetadataSyncFormat.MFMetadataSyncFormatWord);

					foreach (string name in names)
					{
						object newValue;
						if (props.Contains(name))
						{
							object value = props[name];
							Type valueType = value.GetType();
							if (valueType == typeof(decimal))
							{
								// The Aspose.Words doesn't support decimal type, we have to convert it to double.
								newValue = Convert.ChangeType(value, typeof(double));
							}
							else if (valueType == typeof(DateTime))
							{
								// Only the Kind becomes Local; the clock value is kept as the
								// vault returned it.
								newValue = DateTime.SpecifyKind((DateTime)value, DateTimeKind.Local);
							}
							else
							{
								newValue = value;
							}
						}
						else
						{
							// A name with no matching vault property is cleared to an empty
							// string.
							newValue = "";
						}

						if (opts.PreconvertNumbers && newValue is double)
						{
							// For example, 1234.5 under de-DE becomes the string "1234,5".
							newValue = Convert.ToString(newValue, opts.PreconversionCulture);
						}

						docprop = doc.CustomDocumentProperties[name];
						// A custom property takes precedence over a variable of the same name. The
						// property is compared by its typed value and a variable by string; a name
						// found in neither is left alone.
						if (null != docprop
								? docprop.Value.Equals(newValue) == false
								: null != (variable = doc.Variables[name])
									? variable.Equals(newValue.ToString()) == false
									: false)
						{
							if (null != docprop)
							{
								docprop.Value = newValue;
							}
							else
							{
								doc.Variables[name] = newValue.ToString();
							}
							bChanges = true;
						}
					}
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = origculture;
			}

			return bChanges;
		}

		/// <summary>
		/// Property names come first, then variable names, so a name present in both appears twice
		/// and is processed twice with the same outcome.
		/// </summary>
		private static List<string> CollectCyviRelPropertiesInWordDocument(Document doc)
		{
			List<string> names = new List<string>();
			foreach (DocumentProperty property in doc.CustomDocumentProperties)
			{
				if (property.Name.StartsWith(CYVIREL_REFERENCE_PREFIX, StringComparison.InvariantCultureIgnoreCase))
					names.Add(property.Name);
			}
			foreach (KeyValuePair<string, string> variable in doc.Variables)
			{
				string key = variable.Key;
				if (key.StartsWith(CYVIREL_REFERENCE_PREFIX, StringComparison.InvariantCultureIgnoreCase))
					names.Add(key);
			}
			return names;
		}
	}
}
