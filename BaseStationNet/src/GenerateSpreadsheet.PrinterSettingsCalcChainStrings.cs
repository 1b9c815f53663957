/*
 * Fills three parts of an Open XML spreadsheet package. The first method copies stored
 * printer-settings bytes into their part. The second writes a calculation chain for four cells on
 * sheet id 2. The third builds a shared string table of twelve entries: fixed labels, texts built
 * from Unit.UnitLabel, LogFileName and the current date and time, and one rich-text title. Each
 * method only fills the part object it is given. The order in which strings are appended matters,
 * because spreadsheet cells refer to shared strings by their zero-based position in the table.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Xml.Serialization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

namespace BaseStationNet
{
	partial class GenerateSpreadsheet
	{
		// Creates a SpreadsheetPrinterSettingsPart 2 part.
		private void GenerateSpreadsheetPrinterSettingsPart2Content(SpreadsheetPrinterSettingsPart spreadsheetPrinterSettingsPart2)
		{
			// GetBinaryDataStream turns the stored spreadsheetPrinterSettingsPart2Data field into
			// a stream, and FeedData copies that stream's contents into the part.
			System.IO.Stream data = GetBinaryDataStream(spreadsheetPrinterSettingsPart2Data);
			spreadsheetPrinterSettingsPart2.FeedData(data);
			// The stream is closed only after FeedData has read it, since the part keeps its own
			// copy of the bytes.
			data.Close();
		}

		// Generates content of calculationChainPart1.
		private void GenerateCalculationChainPart1Content(CalculationChainPart calculationChainPart1)
		{
			// The calculation chain records the order in which formula cells are recalculated.
			// SheetId is the workbook's sheet id, not the sheet's position in the tab order.
			DocumentFormat.OpenXml.Spreadsheet.CalculationChain calculationChain1 = new DocumentFormat.OpenXml.Spreadsheet.CalculationChain();
			// NewLevel on the first entry marks where a new dependency level begins; the other
			// three cells carry no flag.
			DocumentFormat.OpenXml.Spreadsheet.CalculationCell calculationCell1 = new DocumentFormat.OpenXml.Spreadsheet.CalculationCell() { CellReference = "M4", SheetId = 2, NewLevel = true };
			DocumentFormat.OpenXml.Spreadsheet.CalculationCell calculationCell2 = new DocumentFormat.OpenXml.Spreadsheet.CalculationCell() { CellReference = "H5", SheetId = 2 };
			DocumentFormat.OpenXml.Spreadsheet.CalculationCell calculationCell3 = new DocumentFormat.OpenXml.Spreadsheet.CalculationCell() { CellReference = "M5", SheetId = 2 };
			DocumentFormat.OpenXml.Spreadsheet.CalculationCell calculationCell4 = new DocumentFormat.OpenXml.Spreadsheet.CalculationCell() { CellReference = "H4", SheetId = 2 };

			// Append order is the recorded calculation order: M4, H5, M5, H4.
			calculationChain1.Append(calculationCell1);
			calculationChain1.Append(calculationCell2);
			calculationChain1.Append(calculationCell3);
			calculationChain1.Append(calculationCell4);

			calculationChainPart1.CalculationChain = calculationChain1;
		}

		// Generates content of sharedStringTablePart1.
		private void GenerateSharedStringTablePart1Content(SharedStringTablePart sharedStringTablePart1)
		{
			// Twelve items are appended below, which matches UniqueCount. Count is the total
			// number of cell references to the table, so 14 implies that two of the strings are
			// each used by two cells. Both numbers are hard-coded, so adding or removing an item
			// means updating them by hand.
			DocumentFormat.OpenXml.Spreadsheet.SharedStringTable sharedStringTable1 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringTable() { Count = (UInt32Value) /* Count of shared string */14U,    UniqueCount = (UInt32Value) /* Entries count of the table of unique shared strings */12U };
			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem1 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text1 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text1.Text = "Time";

			sharedStringItem1.Append(text1);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem2 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text2 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text2.Text = "Maximum value:";

			sharedStringItem2.Append(text2);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem3 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text3 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text3.Text = "Average value:";

			sharedStringItem3.Append(text3);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem4 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text4 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text4.Text = "Minimum value:";

			sharedStringItem4.Append(text4);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem5 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text5 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			// A null label becomes an empty string here. In the concatenations below, C# treats
			// null as empty, so a null label gives "Average ()" and a label of "kg" gives "Average
			// (kg)".
			text5.Text = ((Unit.UnitLabel != null) ? Unit.UnitLabel : "");

			sharedStringItem5.Append(text5);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem6 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text6 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text6.Text = "Average (" + Unit.UnitLabel + ")";

			sharedStringItem6.Append(text6);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem7 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text7 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text7.Text = "Minimum (" + Unit.UnitLabel + ")";

			sharedStringItem7.Append(text7);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem8 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text8 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text8.Text = "Maximum (" + Unit.UnitLabel + ")";

			sharedStringItem8.Append(text8);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem9 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			// Item 9 is rich text with two runs. The first run, "Smart", has no run properties and
			// uses the cell's own formatting. The second run, "Load ", is bold, 48 point and
			// Candara.
			DocumentFormat.OpenXml.Spreadsheet.Run run1 = new DocumentFormat.OpenXml.Spreadsheet.Run();
			DocumentFormat.OpenXml.Spreadsheet.Text text9 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			text9.Text = "Smart";

			run1.Append(text9);

			DocumentFormat.OpenXml.Spreadsheet.Run run2 = new DocumentFormat.OpenXml.Spreadsheet.Run();

			DocumentFormat.OpenXml.Spreadsheet.RunProperties runProperties1 = new DocumentFormat.OpenXml.Spreadsheet.RunProperties();
			DocumentFormat.OpenXml.Spreadsheet.Bold bold1 = new DocumentFormat.OpenXml.Spreadsheet.Bold();
			DocumentFormat.OpenXml.Spreadsheet.FontSize fontSize1 = new DocumentFormat.OpenXml.Spreadsheet.FontSize() { Val = 48D };

			// Rgb is an ARGB hex value; FFFF0000 is opaque red.
			DocumentFormat.OpenXml.Spreadsheet.Color color1 = new DocumentFormat.OpenXml.Spreadsheet.Color() { Rgb = "FFFF0000" };
			DocumentFormat.OpenXml.Spreadsheet.RunFont runFont1 = new DocumentFormat.OpenXml.Spreadsheet.RunFont() { Val = "Candara" };
			DocumentFormat.OpenXml.Spreadsheet.FontFamily fontFamily1 = new DocumentFormat.OpenXml.Spreadsheet.FontFamily() { Val = 2 };

			runProperties1.Append(bold1);
			runProperties1.Append(fontSize1);
			runProperties1.Append(color1);
			runProperties1.Append(runFont1);
			runProperties1.Append(fontFamily1);
			// Preserve keeps the trailing space in "Load ", which would otherwise be dropped when
			// the XML is read back.
			DocumentFormat.OpenXml.Spreadsheet.Text text10 = new DocumentFormat.OpenXml.Spreadsheet.Text() { Space = SpaceProcessingModeValues.Preserve };
			text10.Text = "Load ";

			run2.Append(runProperties1);
			run2.Append(text10);

			sharedStringItem9.Append(run1);
			sharedStringItem9.Append(run2);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem10 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text11 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			// LogFileName is inserted exactly as it is stored; if it is null, the text ends with
			// "Data Log File - ".
			text11.Text = "Data Log File - " + LogFileName;

			sharedStringItem10.Append(text11);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem11 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			DocumentFormat.OpenXml.Spreadsheet.Text text12 = new DocumentFormat.OpenXml.Spreadsheet.Text();
			// DateTime.Now is read twice, so the date and the time come from two separate clock
			// reads. Both are formatted with the current culture's long patterns.
			text12.Text = "downloaded on " + System.DateTime.Now.ToLongDateString() + " at " + System.DateTime.Now.ToLongTimeString();

			sharedStringItem11.Append(text12);

			DocumentFormat.OpenXml.Spreadsheet.SharedStringItem sharedStringItem12 = new DocumentFormat.OpenXml.Spreadsheet.SharedStringItem();
			// Preserve is needed here as well so that the trailing space after the colon survives.
			DocumentFormat.OpenXml.Spreadsheet.Text text13 = new DocumentFormat.OpenXml.Spreadsheet.Text() { Space = SpaceProcessingModeValues.Preserve };
			text13.Text = "Total logging period: ";

			sharedStringItem12.Append(text13);

			// This order fixes the indices that cells refer to: "Time" is 0, the three value
			// labels are 1 to 3, the unit label is 4, the three bracketed headings are 5 to 7, the
			// rich-text title is 8, and "Total logging period: " is 11.
			sharedStringTable1.Append(sharedStringItem1);
			sharedStringTable1.Append(sharedStringItem2);
			sharedStringTable1.Append(sharedStringItem3);
			sharedStringTable1.Append(sharedStringItem4);
			sharedStringTable1.Append(sharedStringItem5);
			sharedStringTable1.Append(sharedStringItem6);
			sharedStringTable1.Append(sharedStringItem7);
			sharedStringTable1.Append(sharedStringItem8);
			sharedStringTable1.Append(sharedStringItem9);
			sharedStringTable1.Append(sharedStringItem10);
			sharedStringTable1.Append(sharedStringItem11);
			sharedStringTable1.Append(sharedStringItem12);

			// Assigning the table makes it the part's root element.
			sharedStringTablePart1.SharedStringTable = sharedStringTable1;
		}
	}
}
