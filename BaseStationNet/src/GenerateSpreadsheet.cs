/*
 * Builds the full XML tree of a summary worksheet and attaches it to the worksheet part passed in.
 * One method sets up sheet-level settings, column widths, eight rows of cells and the merge
 * ranges. It then appends them to a new Worksheet in the element order the SpreadsheetML schema
 * requires. Label cells hold indexes into the workbook's shared string table. Formula cells read
 * the 'Raw Data' sheet from row 2 down to the row in the class's lastRowNumber value, so that
 * value should hold the last data row when this runs. The style indexes and relationship ids used
 * here must already exist elsewhere in the package.
 */
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace BaseStationNet
{
    partial class GenerateSpreadsheet
    {
        // Generates content of worksheetPart2.
        private void GenerateWorksheetPart2Content(WorksheetPart worksheetPart2)
        {
            // Marking x14ac as Ignorable lets readers that do not know that namespace skip the
            // DyDescent attributes set below, instead of rejecting the file.
            Worksheet worksheet2 = new Worksheet() { MCAttributes = new MarkupCompatibilityAttributes() { Ignorable = "x14ac" } };
            // The r prefix is required for the relationship id attributes written by PageSetup and
            // Drawing further down.
            worksheet2.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            worksheet2.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");
            worksheet2.AddNamespaceDeclaration("x14ac", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac");
            // The declared used range covers rows 1 to 8 and columns A to O, which matches the
            // rows built below; O appears only in rows 2 and 3.
            SheetDimension sheetDimension1 = new SheetDimension() { Reference = "A1:O8" };

            SheetViews sheetViews1 = new SheetViews();

            // The sheet opens as the selected tab, scrolled so that row 4 is the top visible row;
            // WorkbookViewId 0 refers to the first view defined in the workbook part.
            SheetView sheetView1 = new SheetView() { TabSelected = true, TopLeftCell = "A4", WorkbookViewId = (UInt32Value)0U };
            // The active cell and the one-item selection list both name P34, a cell outside the
            // populated A1:O8 range.
            Selection selection1 = new Selection()
            {
                ActiveCell = "P34",
                SequenceOfReferences = new ListValue<StringValue>() { InnerText = "P34" }
            };

            sheetView1.Append(selection1);

            sheetViews1.Append(sheetView1);

            // The default height of 15 points applies to every row that sets no Height of its own,
            // here rows 3 to 8.
            SheetFormatProperties sheetFormatProperties1 = new SheetFormatProperties() { DefaultRowHeight = 15D, DyDescent = 0.25D };

            Columns columns1 = new Columns();
            // Min and Max are 1-based column numbers, so 7 is column G; each Column element sets
            // the width of an inclusive run, and columns without an entry keep the default width.
            Column column1 = new Column() { Min = (UInt32Value)7U, Max = (UInt32Value)7U, Width = 11.7109375D, CustomWidth = true };
            Column column2 = new Column() { Min = (UInt32Value)8U, Max = (UInt32Value)8U, Width = 8D, CustomWidth = true };
            Column column3 = new Column() { Min = (UInt32Value)9U, Max = (UInt32Value)10U, Width = 5.42578125D, CustomWidth = true };
            // Column 11 (K) has no entry, so 12 here is L; the Column elements must stay in
            // ascending, non-overlapping order.
            Column column4 = new Column() { Min = (UInt32Value)12U, Max = (UInt32Value)12U, Width = 12.7109375D, CustomWidth = true };

            columns1.Append(column1);
            columns1.Append(column2);
            columns1.Append(column3);
            columns1.Append(column4);

            SheetData sheetData1 = new SheetData();

            // Spans 1:15 tells readers that the row's cells fall within columns A to O; the larger
            // height leaves room for the heading text in F1.
            Row row1 = new Row() { RowIndex = (UInt32Value)1U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, Height = 61.5D, DyDescent = 0.9D };

            // A1 to E5 exist only to carry style 6 across the merged block A1:E5 and hold no
            // value; in a merged range only the top-left cell's value is shown.
            Cell cell1 = new Cell() { CellReference = "A1", StyleIndex = (UInt32Value)6U };
            Cell cell2 = new Cell() { CellReference = "B1", StyleIndex = (UInt32Value)6U };
            Cell cell3 = new Cell() { CellReference = "C1", StyleIndex = (UInt32Value)6U };
            Cell cell4 = new Cell() { CellReference = "D1", StyleIndex = (UInt32Value)6U };
            Cell cell5 = new Cell() { CellReference = "E1", StyleIndex = (UInt32Value)6U };
            // The value of a SharedString cell is a zero-based index into the shared string table,
            // not the text itself, so index 8 must exist in that table.
            Cell cell6 = new Cell() { CellReference = "F1", StyleIndex = (UInt32Value)8U, DataType = CellValues.SharedString };
            CellValue cellValue1 = new CellValue();
            cellValue1.Text = "8";

            cell6.Append(cellValue1);
            // G1 to N1 repeat style 8 so the formatting spans the merge F1:N1; no O1 cell is
            // created in this row.
            Cell cell7 = new Cell() { CellReference = "G1", StyleIndex = (UInt32Value)8U };
            Cell cell8 = new Cell() { CellReference = "H1", StyleIndex = (UInt32Value)8U };
            Cell cell9 = new Cell() { CellReference = "I1", StyleIndex = (UInt32Value)8U };
            Cell cell10 = new Cell() { CellReference = "J1", StyleIndex = (UInt32Value)8U };
            Cell cell11 = new Cell() { CellReference = "K1", StyleIndex = (UInt32Value)8U };
            Cell cell12 = new Cell() { CellReference = "L1", StyleIndex = (UInt32Value)8U };
            Cell cell13 = new Cell() { CellReference = "M1", StyleIndex = (UInt32Value)8U };
            Cell cell14 = new Cell() { CellReference = "N1", StyleIndex = (UInt32Value)8U };

            row1.Append(cell1);
            row1.Append(cell2);
            row1.Append(cell3);
            row1.Append(cell4);
            row1.Append(cell5);
            row1.Append(cell6);
            row1.Append(cell7);
            row1.Append(cell8);
            row1.Append(cell9);
            row1.Append(cell10);
            row1.Append(cell11);
            row1.Append(cell12);
            row1.Append(cell13);
            row1.Append(cell14);

            // Row 2 holds shared string 9 in F2, styled 7 and merged across F2:O2, one column
            // wider than the merge in row 1.
            Row row2 = new Row() { RowIndex = (UInt32Value)2U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, Height = 26.25D, DyDescent = 0.4D };

            Cell cell15 = new Cell() { CellReference = "A2", StyleIndex = (UInt32Value)6U };
            Cell cell16 = new Cell() { CellReference = "B2", StyleIndex = (UInt32Value)6U };
            Cell cell17 = new Cell() { CellReference = "C2", StyleIndex = (UInt32Value)6U };
            Cell cell18 = new Cell() { CellReference = "D2", StyleIndex = (UInt32Value)6U };
            Cell cell19 = new Cell() { CellReference = "E2", StyleIndex = (UInt32Value)6U };
            Cell cell20 = new Cell() { CellReference = "F2", StyleIndex = (UInt32Value)7U, DataType = CellValues.SharedString };
            CellValue cellValue2 = new CellValue();
            cellValue2.Text = "9";

            cell20.Append(cellValue2);
            Cell cell21 = new Cell() { CellReference = "G2", StyleIndex = (UInt32Value)7U };
            Cell cell22 = new Cell() { CellReference = "H2", StyleIndex = (UInt32Value)7U };
            Cell cell23 = new Cell() { CellReference = "I2", StyleIndex = (UInt32Value)7U };
            Cell cell24 = new Cell() { CellReference = "J2", StyleIndex = (UInt32Value)7U };
            Cell cell25 = new Cell() { CellReference = "K2", StyleIndex = (UInt32Value)7U };
            Cell cell26 = new Cell() { CellReference = "L2", StyleIndex = (UInt32Value)7U };
            Cell cell27 = new Cell() { CellReference = "M2", StyleIndex = (UInt32Value)7U };
            Cell cell28 = new Cell() { CellReference = "N2", StyleIndex = (UInt32Value)7U };
            Cell cell29 = new Cell() { CellReference = "O2", StyleIndex = (UInt32Value)7U };

            row2.Append(cell15);
            row2.Append(cell16);
            row2.Append(cell17);
            row2.Append(cell18);
            row2.Append(cell19);
            row2.Append(cell20);
            row2.Append(cell21);
            row2.Append(cell22);
            row2.Append(cell23);
            row2.Append(cell24);
            row2.Append(cell25);
            row2.Append(cell26);
            row2.Append(cell27);
            row2.Append(cell28);
            row2.Append(cell29);

            // Row 3 sets no Height, so it uses the 15 point default from the sheet format
            // properties.
            Row row3 = new Row() { RowIndex = (UInt32Value)3U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, DyDescent = 0.25D };

            Cell cell30 = new Cell() { CellReference = "A3", StyleIndex = (UInt32Value)6U };
            Cell cell31 = new Cell() { CellReference = "B3", StyleIndex = (UInt32Value)6U };
            Cell cell32 = new Cell() { CellReference = "C3", StyleIndex = (UInt32Value)6U };
            Cell cell33 = new Cell() { CellReference = "D3", StyleIndex = (UInt32Value)6U };
            Cell cell34 = new Cell() { CellReference = "E3", StyleIndex = (UInt32Value)6U };
            Cell cell35 = new Cell() { CellReference = "F3", StyleIndex = (UInt32Value)6U, DataType = CellValues.SharedString };
            CellValue cellValue3 = new CellValue();
            cellValue3.Text = "10";

            cell35.Append(cellValue3);
            Cell cell36 = new Cell() { CellReference = "G3", StyleIndex = (UInt32Value)6U };
            Cell cell37 = new Cell() { CellReference = "H3", StyleIndex = (UInt32Value)6U };
            Cell cell38 = new Cell() { CellReference = "I3", StyleIndex = (UInt32Value)6U };
            Cell cell39 = new Cell() { CellReference = "J3", StyleIndex = (UInt32Value)6U };
            Cell cell40 = new Cell() { CellReference = "K3", StyleIndex = (UInt32Value)6U };
            Cell cell41 = new Cell() { CellReference = "L3", StyleIndex = (UInt32Value)6U };
            Cell cell42 = new Cell() { CellReference = "M3", StyleIndex = (UInt32Value)6U };
            Cell cell43 = new Cell() { CellReference = "N3", StyleIndex = (UInt32Value)6U };
            Cell cell44 = new Cell() { CellReference = "O3", StyleIndex = (UInt32Value)6U };

            row3.Append(cell30);
            row3.Append(cell31);
            row3.Append(cell32);
            row3.Append(cell33);
            row3.Append(cell34);
            row3.Append(cell35);
            row3.Append(cell36);
            row3.Append(cell37);
            row3.Append(cell38);
            row3.Append(cell39);
            row3.Append(cell40);
            row3.Append(cell41);
            row3.Append(cell42);
            row3.Append(cell43);
            row3.Append(cell44);

            // Rows 4 and 5 hold label and value pairs. Cells must appear in ascending column order
            // within a row, so gaps such as G4 are left out rather than added as empty cells.
            Row row4 = new Row() { RowIndex = (UInt32Value)4U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, DyDescent = 0.25D };

            Cell cell45 = new Cell() { CellReference = "A4", StyleIndex = (UInt32Value)6U };
            Cell cell46 = new Cell() { CellReference = "B4", StyleIndex = (UInt32Value)6U };
            Cell cell47 = new Cell() { CellReference = "C4", StyleIndex = (UInt32Value)6U };
            Cell cell48 = new Cell() { CellReference = "D4", StyleIndex = (UInt32Value)6U };
            Cell cell49 = new Cell() { CellReference = "E4", StyleIndex = (UInt32Value)6U };
            Cell cell50 = new Cell() { CellReference = "F4", DataType = CellValues.SharedString };
            CellValue cellValue4 = new CellValue();
            cellValue4.Text = "11";

            cell50.Append(cellValue4);
            // DataType Error tells readers the cached value is an error text, which matches the
            // #REF! stored beside the formula.
            Cell cell51 = new Cell() { CellReference = "H4", StyleIndex = (UInt32Value)5U, DataType = CellValues.Error };

            CellFormula cellFormula1 = new CellFormula();
            // Subtracts column A of the first data row from column A of the last one. With
            // lastRowNumber 50 the text becomes 'Raw Data'!A50-'Raw Data'!A2. SpreadsheetML
            // formulas carry no leading equals sign, and the quotes are needed because the sheet
            // name contains a space.
            cellFormula1.Text = "'Raw Data'!A" + lastRowNumber + "-'Raw Data'!A2";
            CellValue cellValue5 = new CellValue();
            // This cached result is shown until the formula is recalculated; it is fixed text and
            // does not depend on lastRowNumber.
            cellValue5.Text = "#REF!";

            cell51.Append(cellFormula1);
            cell51.Append(cellValue5);

            Cell cell52 = new Cell() { CellReference = "K4", DataType = CellValues.SharedString };
            CellValue cellValue6 = new CellValue();
            cellValue6.Text = "2";

            cell52.Append(cellValue6);

            // With no DataType, the cached value is read as a number.
            Cell cell53 = new Cell() { CellReference = "M4" };

            CellFormula cellFormula2 = new CellFormula();
            // Averages column B over the data rows; with lastRowNumber 50 this is AVERAGE('Raw
            // Data'!B2:B50), so row 1 of the data sheet is outside the range.
            cellFormula2.Text = "AVERAGE('Raw Data'!B2:B" + lastRowNumber +")";
            CellValue cellValue7 = new CellValue();
            // The same fixed cached number is written for H5 and M5 too, so it does not reflect
            // the real data until recalculation.
            cellValue7.Text = "0.69696969696969";

            cell53.Append(cellFormula2);
            cell53.Append(cellValue7);

            Cell cell54 = new Cell() { CellReference = "N4", DataType = CellValues.SharedString };
            CellValue cellValue8 = new CellValue();
            // Index 4 is reused in N4, I5 and N5, so all three cells show the same shared string.
            cellValue8.Text = "4";

            cell54.Append(cellValue8);

            row4.Append(cell45);
            row4.Append(cell46);
            row4.Append(cell47);
            row4.Append(cell48);
            row4.Append(cell49);
            row4.Append(cell50);
            row4.Append(cell51);
            row4.Append(cell52);
            row4.Append(cell53);
            row4.Append(cell54);

            Row row5 = new Row() { RowIndex = (UInt32Value)5U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, DyDescent = 0.25D };

            Cell cell55 = new Cell() { CellReference = "A5", StyleIndex = (UInt32Value)6U };
            Cell cell56 = new Cell() { CellReference = "B5", StyleIndex = (UInt32Value)6U };
            Cell cell57 = new Cell() { CellReference = "C5", StyleIndex = (UInt32Value)6U };
            Cell cell58 = new Cell() { CellReference = "D5", StyleIndex = (UInt32Value)6U };
            Cell cell59 = new Cell() { CellReference = "E5", StyleIndex = (UInt32Value)6U };
            Cell cell60 = new Cell() { CellReference = "F5", DataType = CellValues.SharedString };
            CellValue cellValue9 = new CellValue();
            cellValue9.Text = "3";

            cell60.Append(cellValue9);
            Cell cell61 = new Cell() { CellReference = "H5" };

            CellFormula cellFormula3 = new CellFormula();
            // Takes the minimum of column C over rows 2 to lastRowNumber, for example MIN('Raw
            // Data'!C2:C50) when the value is 50.
            cellFormula3.Text = "MIN('Raw Data'!C2:C" + lastRowNumber + ")";
            CellValue cellValue10 = new CellValue();
            cellValue10.Text = "0.69696969696969";

            cell61.Append(cellFormula3);
            cell61.Append(cellValue10);

            Cell cell62 = new Cell() { CellReference = "I5", DataType = CellValues.SharedString };
            CellValue cellValue11 = new CellValue();
            cellValue11.Text = "4";

            cell62.Append(cellValue11);
            Cell cell63 = new Cell() { CellReference = "K5", DataType = CellValues.SharedString };
            CellValue cellValue12 = new CellValue();
            cellValue12.Text = "1";

            cell63.Append(cellValue12);

            Cell cell64 = new Cell() { CellReference = "M5" };

            CellFormula cellFormula4 = new CellFormula();
            // Takes the maximum of column D over the same rows, so H4, M4, H5 and M5 all shift
            // together when lastRowNumber changes.
            cellFormula4.Text = "MAX('Raw Data'!D2:D" + lastRowNumber +")";
            CellValue cellValue13 = new CellValue();
            cellValue13.Text = "0.69696969696969";

            cell64.Append(cellFormula4);
            cell64.Append(cellValue13);
            // N5 repeats the N4 pattern with the same shared string index beside its formula cell
            // in M5.
            Cell cell65 = new Cell() { CellReference = "N5", DataType = CellValues.SharedString };
            CellValue cellValue14 = new CellValue();
            cellValue14.Text = "4";

            cell65.Append(cellValue14);

            row5.Append(cell55);
            row5.Append(cell56);
            row5.Append(cell57);
            row5.Append(cell58);
            row5.Append(cell59);
            row5.Append(cell60);
            row5.Append(cell61);
            row5.Append(cell62);
            row5.Append(cell63);
            row5.Append(cell64);
            row5.Append(cell65);

            Row row6 = new Row() { RowIndex = (UInt32Value)6U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, DyDescent = 0.25D };

            // Rows 6 to 8 only apply style 4 to columns A to E; they sit below the merged A1:E5
            // block and hold no values.
            Cell cell66 = new Cell() { CellReference = "A6", StyleIndex = (UInt32Value)4U };
            Cell cell67 = new Cell() { CellReference = "B6", StyleIndex = (UInt32Value)4U };
            Cell cell68 = new Cell() { CellReference = "C6", StyleIndex = (UInt32Value)4U };
            Cell cell69 = new Cell() { CellReference = "D6", StyleIndex = (UInt32Value)4U };
            Cell cell70 = new Cell() { CellReference = "E6", StyleIndex = (UInt32Value)4U };

            row6.Append(cell66);
            row6.Append(cell67);
            row6.Append(cell68);
            row6.Append(cell69);
            row6.Append(cell70);

            Row row7 = new Row() { RowIndex = (UInt32Value)7U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, DyDescent = 0.25D };

            Cell cell71 = new Cell() { CellReference = "A7", StyleIndex = (UInt32Value)4U };
            Cell cell72 = new Cell() { CellReference = "B7", StyleIndex = (UInt32Value)4U };
            Cell cell73 = new Cell() { CellReference = "C7", StyleIndex = (UInt32Value)4U };
            Cell cell74 = new Cell() { CellReference = "D7", StyleIndex = (UInt32Value)4U };
            Cell cell75 = new Cell() { CellReference = "E7", StyleIndex = (UInt32Value)4U };

            row7.Append(cell71);
            row7.Append(cell72);
            row7.Append(cell73);
            row7.Append(cell74);
            row7.Append(cell75);

            Row row8 = new Row() { RowIndex = (UInt32Value)8U, Spans = new ListValue<StringValue>() { InnerText = "1:15" }, DyDescent = 0.25D };

            Cell cell76 = new Cell() { CellReference = "A8", StyleIndex = (UInt32Value)4U };
            Cell cell77 = new Cell() { CellReference = "B8", StyleIndex = (UInt32Value)4U };
            Cell cell78 = new Cell() { CellReference = "C8", StyleIndex = (UInt32Value)4U };
            Cell cell79 = new Cell() { CellReference = "D8", StyleIndex = (UInt32Value)4U };
            Cell cell80 = new Cell() { CellReference = "E8", StyleIndex = (UInt32Value)4U };

            row8.Append(cell76);
            row8.Append(cell77);
            row8.Append(cell78);
            row8.Append(cell79);
            row8.Append(cell80);

            // Rows must be appended in ascending RowIndex order, because readers expect sheetData
            // to be sorted by row.
            sheetData1.Append(row1);
            sheetData1.Append(row2);
            sheetData1.Append(row3);
            sheetData1.Append(row4);
            sheetData1.Append(row5);
            sheetData1.Append(row6);
            sheetData1.Append(row7);
            sheetData1.Append(row8);

            // Count should match the number of MergeCell children appended below, which is four
            // here.
            MergeCells mergeCells1 = new MergeCells() { Count = (UInt32Value)4U };
            // Merged ranges must not overlap one another; the cells of each range were created
            // above with matching styles.
            MergeCell mergeCell1 = new MergeCell() { Reference = "A1:E5" };
            MergeCell mergeCell2 = new MergeCell() { Reference = "F2:O2" };
            MergeCell mergeCell3 = new MergeCell() { Reference = "F3:O3" };
            MergeCell mergeCell4 = new MergeCell() { Reference = "F1:N1" };

            mergeCells1.Append(mergeCell1);
            mergeCells1.Append(mergeCell2);
            mergeCells1.Append(mergeCell3);
            mergeCells1.Append(mergeCell4);
            // Margins, header and footer offsets are given in inches.
            PageMargins pageMargins1 = new PageMargins() { Left = 0.6D, Right = 0.6D, Top = 0.7D, Bottom = 0.7D, Header = 0.3D, Footer = 0.3D };
            // Id rId1 must name a relationship on worksheetPart2 that points to its printer
            // settings part; the orientation is landscape.
            PageSetup pageSetup1 = new PageSetup() { PaperSize = (UInt32Value)9U, Orientation = OrientationValues.Landscape, Id = "rId1" };
            // rId2 must name a relationship on the same part that points to a drawing part, or
            // this reference leads nowhere.
            Drawing drawing1 = new Drawing() { Id = "rId2" };

            // These appends follow the sequence the worksheet schema fixes: dimension, views,
            // format, columns, data, merges, margins, page setup and drawing. Reordering them
            // produces a file that strict readers reject.
            worksheet2.Append(sheetDimension1);
            worksheet2.Append(sheetViews1);
            worksheet2.Append(sheetFormatProperties1);
            worksheet2.Append(columns1);
            worksheet2.Append(sheetData1);
            worksheet2.Append(mergeCells1);
            worksheet2.Append(pageMargins1);
            worksheet2.Append(pageSetup1);
            worksheet2.Append(drawing1);

            // append to the worksheet
            worksheetPart2.Worksheet = worksheet2;
        }
    }
}
