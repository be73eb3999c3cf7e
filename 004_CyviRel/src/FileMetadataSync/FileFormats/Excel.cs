/*
 * Writes vault metadata into the defined names of Excel workbooks whose names start with the
 * CyviRel_ prefix. The interface entry point loads the source file and lets
 * UpdatePropertiesInExcelWorkbook set each prefixed name from the object's metadata-sync
 * properties. Only when something changed does it recalculate formulas and save to the destination
 * path; an unchanged workbook is never saved.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Aspose.Cells;
using Microsoft.Win32;
using System.Runtime.InteropServices;

using CyviRel.Common;
using CyviRel.Common.Definitions;
using CyviRel.Common.Settings;

using MFAPI = CyviRelAPI;

namespace CyviRel.FileMetadataSync.FileFormats
{
	public class Excel : IFileUpdater
	{
		/// <summary>
		/// Runs once before the type is first used and applies the spreadsheet library's license
		/// file.
		/// </summary>
		static Excel()
		{
			Aspose.Cells.License license = new Aspose.Cells.License();
			license.SetLicense("Aspose.Total.lic");
		}

		#region IFileUpdater implementation

		bool IFileUpdater.UpdateDocumentMetadata(MFAPI.Vault vault, MFAPI.ObjVer objver, string srcFile, string dstFile, ImmutableNode settings)
		{
			Workbook exceldoc = new Workbook(srcFile);

			bool bChanges = UpdatePropertiesInExcelWorkbook(vault, objver, exceldoc);
			if (bChanges)
			{
				// The formula calculation stack size defaults to 30. The Excel settings node can
				// override it, or, without the settings manager, a registry value read through the
				// 32-bit view. A registry value that is not an integer makes Int64.Parse throw.
				long stackSize = 30;
				if (FlaggedFeatures.Server.SettingsManager)
				{
					stackSize = ((settings as SettingsNode).GetNode("Excel") as SettingsNode).GetValue<long>("CalculationStackSize", stackSize);
				}
				else
				{
					RegValue ovrStackSize = RegistryHelper.ReadRegValue(RegistryHelper.HKEY_LOCAL_MACHINE, RegistryHelper.enumRegistryAccessFlags.Reg32, "Software\\Motive\\CyviRel\\" + VersionInfo.M_VERSION_STRING + "\\Server\\MFServer\\PDFConverter\\Excel", "CalculationStackSize");
					if (null != ovrStackSize)
						stackSize = Int64.Parse("" + ovrStackSize.GetValue());
				}

				// Only values from 1 to Int32.MaxValue are applied; for example, 0, -5 or
				// 3000000000 leave the workbook's own setting in place.
				if (0 < stackSize && stackSize <= Int32.MaxValue)
					exceldoc.Settings.CalcStackSize = (int)stackSize;

				exceldoc.CalculateFormula();
				// Formulas were just recalculated with the new names, so the saved file is marked
				// not to recalculate on open.
				exceldoc.Settings.ReCalculateOnOpen = false;
				exceldoc.Save(dstFile);
			}
			return bChanges;
		}

		IEnumerable<string> IFileUpdater.GetSupportedExtensions()
		{
			return new string[] { ".xls", ".xlt", ".xlsx", ".xlsm", ".xlsb", ".xltx", ".xltm" };
		}

		#endregion

		private const String CYVIREL_REFERENCE_PREFIX = "CyviRel_";

		public static bool UpdatePropertiesInExcelWorkbook(MFAPI.Vault vault, MFAPI.ObjVer objver, Workbook workbook)
		{
			MFAPI.NamedValues props = null;
			bool changes = false;
			try
			{
				List<string> names = CollectCyviRelPropertiesInExcelWorkbook(workbook);
				if (0 < names.Count)
				{
					// Properties are fetched only when at least one prefixed name exists. The
					// finally block releases the COM object even if a later step throws.
					props = vault.ObjectPropertyOperations.GetPropertiesForMetadataSync(objver, MFAPI.MFMetadataSyncFormat.MFMetadataSyncFormatExcel);

					foreach (string name in names)
					{
						Name xlsname = workbook.Worksheets.Names[name];
						if (null != xlsname)
						{
							// A name with no matching property is set to a #NAME? error formula,
							// so its previous value is overwritten.
							string newValue = "=#NAME?";
							if (props.Contains(name))
								newValue = props[name].ToString();
							// Comparing with RefersTo means a workbook that is already current
							// reports no change.
							if (newValue != xlsname.RefersTo)
							{
								xlsname.RefersTo = newValue;
								changes = true;
							}
						}
					}
				}
				return changes;
			}
			finally
			{
				if (null != props)
					Marshal.ReleaseComObject(props);
			}
		}

		/// <summary>
		/// Returns true for the binary, OpenXML, SpreadsheetML and Excel 2 to 95 formats, and false
		/// for any other format type.
		/// </summary>
		public static bool IsMicrosoftExcelFormat(FileFormatType format)
		{
			bool res = false;
			switch (format)
			{
				case FileFormatType.Excel97To2003:
				case FileFormatType.Xlsx:
				case FileFormatType.Xlsm:
				case FileFormatType.Xltx:
				case FileFormatType.Xltm:
				case FileFormatType.SpreadsheetML:
				case FileFormatType.Xlsb:
				case FileFormatType.Excel95:
				case FileFormatType.Excel4:
				case FileFormatType.Excel3:
				case FileFormatType.Excel2:
					res = true;
					break;

				default:
					res = false;
					break;
			}
			return res;
		}

		private static List<string> CollectCyviRelPropertiesInExcelWorkbook(Workbook workbook)
		{
			List<string> names = new List<string>();

			foreach (Name name in workbook.Worksheets.Names)
			{
				// The prefix is matched without regard to case, so "cyvirel_Title" counts.
				if (name.Text.StartsWith(CYVIREL_REFERENCE_PREFIX, StringComparison.InvariantCultureIgnoreCase))
					names.Add(name.Text);
			}

			return names;
		}
	}
}
