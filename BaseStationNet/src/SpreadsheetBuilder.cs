/*
 * Builds an Excel report from a template by reading a temp text file of logged rows and writing
 * each row into columns that the template marks with workbook named ranges. It then fills header
 * and title names, points summary formulas and chart series at the grown ranges, and saves the
 * result to a new path. CreateSpreadsheet reads the temp file's first line to choose one of three
 * layouts: load/speed/payout, load plus pitch/roll/yaw, or the default min/max/average. It then
 * calls InsertData or InsertDataLPRY. Those methods store the named ranges they find in instance
 * fields, and CreateSpreadsheet reads those fields afterwards, so the insert step must run first
 * on the same instance. Each written row widens its named range through SetNamedRangeEnd. As a
 * result, formulas and charts set later cover exactly the written rows.
 */
using System;
using System.Collections.Generic;
using BaseStationNet.Properties;
using System.IO;
using OfficeOpenXml;
using System.Windows;
using System.Linq;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Drawing.Chart;

namespace BaseStationNet
{
    /// <summary>
    /// Fills in a Excel spreadsheet template with the calculated values
    /// </summary>
    class SpreadsheetBuilder
    {
        /// <summary>
        /// The log file name shown in the report
        /// </summary>
        private string LogFileName;
        /// <summary>
        /// Marker text for the motion report. It is checked with Contains on the first line to
        /// choose the layout, and with StartsWith in both insert loops to skip that header line.
        /// </summary>
        private const string _reportTypeMotion = "LoadMotions";

        /// <summary>
        /// Creates a spreadsheet for the default load cell
        /// </summary>
        /// <param name="template">File path of the Excel template</param>
        /// <param name="filePath">File path for the output spreadsheet</param>
        /// <param name="tempFileName">File path of a temp text file containing the table data</param>
        /// <returns>True if the spreadsheet was created without exceptions</returns>
        public bool CreateSpreadsheet(string template, string filePath, string tempFileName, string logFileName, DisplayUnit unit, string LoadCellName, string LoadCellAddress)
        {
            // Kept in a field and written to every name starting with SL_Filename.
            LogFileName = logFileName;
            // Default header texts for the min/max/average layout. The two branches below
            // overwrite them for the payout and motion layouts.
            string averageHeader = "Average (" + unit.UnitLabel + ")";
            string minHeader = "Minimum (" + unit.UnitLabel + ")";
            string maxHeader = "Maximum (" + unit.UnitLabel + ")";
            // These stay empty outside the motion layout, so the pitch/roll/yaw title fields are
            // cleared rather than left with the template's text.
            string PitchHeader = "";
            string RollHeader = "";
            string YawHeader = "";
            // rlmMode chooses how SpreadsheetDataPoint parses rows and which columns feed the
            // min/max summary. fitLoadCell set to false chooses InsertDataLPRY.
            bool rlmMode = false;
            bool fitLoadCell = true;
            // Only the first line is read here. The file is reopened and read from the start by
            // the insert method, so this reader is closed before that happens.
            using (StreamReader reader = new StreamReader(tempFileName))
            {
                string line = reader.ReadLine();
                // "Payout" is tested first, so a first line containing both "Payout" and the
                // motion marker gets the payout layout. A null first line (empty file) keeps the
                // defaults.
                if (line != null && line.Contains("Payout"))
                {
                    averageHeader = "Load (" + unit.UnitLabel + ")";
                    minHeader = "Speed (m/s)";
                    maxHeader = "Payout (m)";
                    rlmMode = true; //Unit conversion for RLM requires unitMultiplyer to be passed.
                }
                else if (line != null && line.Contains(_reportTypeMotion))
                {
                    averageHeader = "Load (" + unit.UnitLabel + ")";
                    PitchHeader = "Pitch (degrees)";
                    RollHeader = "Roll (degrees)";
                    YawHeader = "Yaw (degrees)";
                    fitLoadCell = false;
                }
            }

            // The template is loaded into memory and the result is written with SaveAs to filePath
            // further down.
            using (ExcelPackage p = new ExcelPackage(new FileInfo(template), true))
            {
                DateTime? earliestTimestamp;
                DateTime? latestTimestamp;

                // The motion layout fills the extra pitch/roll/yaw columns. All other layouts go
                // through InsertData with the rlmMode flag.
                if (fitLoadCell == false)
                    InsertDataLPRY(p, out earliestTimestamp, out latestTimestamp, tempFileName, unit);
                else
                InsertData(p, out earliestTimestamp, out latestTimestamp, tempFileName, unit, rlmMode);

                // Both insert methods leave earliestTimestamp null unless at least one data row
                // was accepted. In that case the user is told, and false is returned before
                // SaveAs, so no output file is written.
                if (!earliestTimestamp.HasValue)
                {
                    BaseStation.ShowMessageBox(Resources.LogFileContainsNoData, Resources.Error, MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.None);
                    return false;
                }

                // Half a second (5,000,000 ticks) is added so the whole-second display rounds
                // instead of truncating. For example, 9.6 s becomes 10.1 s and shows as 00:00:10,
                // while 9.4 s becomes 9.9 s and shows as 00:00:09.
                TimeSpan loggingTime = latestTimestamp.Value - earliestTimestamp.Value;
                loggingTime = new TimeSpan(loggingTime.Ticks + 5000000L);
                // Spans over one day get a day field. For example, 26 h 3 min 4 s is shown as
                // 01:02:03:04, and 3 h is shown as 03:00:00.
                FillNamedFields(p, "SL_LoggingPeriod", loggingTime.TotalDays > 1 ? loggingTime.ToString(@"dd\:hh\:mm\:ss") : loggingTime.ToString(@"hh\:mm\:ss"));
                // Each call writes the value into every workbook name that starts with the prefix,
                // ignoring case. A template may therefore repeat a field under suffixed names.
                FillNamedFields(p, "SL_RawDataTitleTime", "Time");
                FillNamedFields(p, "SL_RawDataTitleAvg",averageHeader);
                FillNamedFields(p, "SL_RawDataTitleMin", minHeader);
                FillNamedFields(p, "SL_RawDataTitleMax", maxHeader);
                FillNamedFields(p, "SL_Filename", LogFileName);
                FillNamedFields(p, "SL_CellName", LoadCellName);
                FillNamedFields(p, "SL_CellAddress", LoadCellAddress);
                FillNamedFields(p, "SL_Unit", unit.UnitLabel);
                //PRY
                FillNamedFields(p, "SL_RawDataTitlePitch", PitchHeader);
                FillNamedFields(p, "SL_RawDataTitleRoll", RollHeader);
                FillNamedFields(p, "SL_RawDataTitleYaw", YawHeader);
                // In the payout layout the min and max columns hold speed and payout, per the
                // headers above. The load minimum and maximum are therefore both taken from the
                // average (load) column.
                if (rlmMode == true)
                {
                    if (AvgValueColumnNamedRegion != null)
                    {
                        SetNamedFieldFormula(p, "SL_MinValue", "MIN(" + AvgValueColumnNamedRegion.Name + ")");
                        SetNamedFieldFormula(p, "SL_MaxValue", "MAX(" + AvgValueColumnNamedRegion.Name + ")");
                    }
                }
                else
                {
                    // In the other layouts each summary uses its own column, and each is set only
                    // if the template defines that column's name.
                    if (MinValueColumnNamedRegion != null)
                    {
                        SetNamedFieldFormula(p, "SL_MinValue", "MIN(" + MinValueColumnNamedRegion.Name + ")");
                    }
                    if (MaxValueColumnNamedRegion != null)
                    {
                        SetNamedFieldFormula(p, "SL_MaxValue", "MAX(" + MaxValueColumnNamedRegion.Name + ")");
                    }
                }
                // Formulas refer to the named range by name. They therefore pick up the extent set
                // by the last SetNamedRangeEnd call, even though the field holds the object found
                // before that final resize.
                if (AvgValueColumnNamedRegion != null)
                {
                    SetNamedFieldFormula(p, "SL_AvgValue", "AVERAGE(" + AvgValueColumnNamedRegion.Name + ")");
                }
                // Without a time column there is no X axis, so the start/end times and all three
                // charts are left as in the template.
                if (TimeColumnNamedRegion != null)
                {
                    SetNamedFieldFormula(p, "SL_StartTime", "MIN(" + TimeColumnNamedRegion.Name + ")");
                    SetNamedFieldFormula(p, "SL_EndTime", "MAX(" + TimeColumnNamedRegion.Name + ")");

                    if (MinValueColumnNamedRegion != null)
                    {
                        SetChartData(p, "SL_MinChart", TimeColumnNamedRegion.Name, MinValueColumnNamedRegion.Name);
                    }
                    if (MaxValueColumnNamedRegion != null)
                    {
                        SetChartData(p, "SL_MaxChart", TimeColumnNamedRegion.Name, MaxValueColumnNamedRegion.Name);
                    }
                    if (AvgValueColumnNamedRegion != null)
                    {
                        SetChartData(p, "SL_AvgChart", TimeColumnNamedRegion.Name, AvgValueColumnNamedRegion.Name);
                    }
                }
                // Reached only when data was present. The using block disposes the package on both
                // the save path and the early return.
                p.SaveAs(new FileInfo(filePath));
            }
            return true;
        }

        /// <summary>
        /// For every worksheet, takes each drawing whose name starts with chartPrefix
        /// (case-sensitive here, unlike the name helpers below). When the drawing is a chart with
        /// at least one series, it points that first series' X values and Y values at the given
        /// ranges. Other series and non-chart drawings are left unchanged.
        /// </summary>
        private void SetChartData(ExcelPackage p, string chartPrefix, string TimeColumnRange, string valueColumnRange)
        {
            foreach (ExcelWorksheet s in p.Workbook.Worksheets)
            {
                foreach (ExcelDrawing drawing in s.Drawings.Where(d => d.Name.StartsWith(chartPrefix)))
                {
                    ExcelChart c = drawing as ExcelChart;
                    if (c != null && c.Series.Count > 0)
                    {
                        c.Series[0].XSeries = TimeColumnRange;
                        c.Series[0].Series = valueColumnRange;
                    }
                }
            }
        }

        /// <summary>
        /// Set a named range formula to the values of the passed cell
        /// </summary>
        /// <param name="p">Excel package</param>
        /// <param name="cellPrefix">Field prefix</param>
        /// <param name="formula">Formula to set</param>
        private void SetNamedFieldFormula(ExcelPackage p, string cellPrefix, string formula)
        {
            // Prefix match ignoring case. Setting Formula on every matching name lets the template
            // reference the same summary from several cells.
            foreach (ExcelNamedRange r in p.Workbook.Names)
            {
                if (r.Name.ToLower().StartsWith(cellPrefix.ToLower()))
                {
                    r.Formula = formula;
                }
            }
        }

        /// <summary>
        /// Fill in any named cells that start with a certain string
        /// </summary>
        /// <param name="p">Excel package</param>
        /// <param name="cellPrefix">Field prefix</param>
        /// <param name="newValue">Value to write</param>
        private void FillNamedFields(ExcelPackage p, string cellPrefix, string newValue)
        {
            // Same case-insensitive prefix match as SetNamedFieldFormula, but writes a fixed value
            // instead of a formula. Names that match no prefix are left as in the template.
            foreach (ExcelNamedRange r in p.Workbook.Names)
            {
                if (r.Name.ToLower().StartsWith(cellPrefix.ToLower()))
                {
                    r.Value = newValue;
                }
            }
        }

        /// <summary>
        /// Set by the insert methods from the template's workbook names, and null when the template
        /// lacks that name. CreateSpreadsheet uses only their Name, after the insert step.
        /// </summary>
        ExcelNamedRange TimeColumnNamedRegion;
        ExcelNamedRange MinValueColumnNamedRegion;
        ExcelNamedRange MaxValueColumnNamedRegion;
        ExcelNamedRange AvgValueColumnNamedRegion;

        //RPY
        ExcelNamedRange PitchValueColumnNamedRegion;
        ExcelNamedRange RollValueColumnNamedRegion;
        ExcelNamedRange YawValueColumnNamedRegion;

        /// <summary>
        /// Gets the tagged cells (time column, minimum value column, maximum value column, average value column)
        /// and fills them in with data read from a temp text file, storing the earliest and latest timestamps
        /// of the data
        /// </summary>
        /// <param name="p">Excel package</param>
        /// <param name="earliestTimestamp">Earliest timestamp read from temp file</param>
        /// <param name="latestTimestamp">Latest timestamp read from temp file</param>
        /// <param name="tempFileName">Text file to read from</param>
        private void InsertData(ExcelPackage p, out DateTime? earliestTimestamp, out DateTime? latestTimestamp, string tempFileName, DisplayUnit unit, bool rlmMode)
        {
            // Cleared first so the caller can tell a file with no data rows by a null earliest
            // timestamp.
            earliestTimestamp = null;
            latestTimestamp = null;

            using (StreamReader reader = new StreamReader(tempFileName))
            {
                // rowOffset counts accepted data lines only, so skipped blank or header lines
                // leave no gaps in the sheet.
                int rowOffset = 0;
                string line = reader.ReadLine();

                while (line != null)
                {
                    // Strips CR, LF and NUL characters from both ends, so padded lines and lines
                    // containing only those characters are treated as blank.
                    line = line.Trim("\r\n\0".ToCharArray());
                    // Header lines are recognised by their start ("Time", "Payout" or the motion
                    // marker) and never reach SpreadsheetDataPoint.
                    if (line.Length > 0 && !line.StartsWith("Time") && !line.StartsWith("Payout") && !line.StartsWith(_reportTypeMotion))
                    {
                        // Parsing the line and applying the unit multiplier are left to
                        // SpreadsheetDataPoint. rlmMode selects its payout-format handling.
                        SpreadsheetDataPoint dp =
                            new SpreadsheetDataPoint(line, unit.UnitMultiplier, rlmMode);

                        // Earliest and latest are the first and last accepted rows in file order.
                        // No comparison is made, so the logging period assumes the rows are
                        // chronological.
                        if (!earliestTimestamp.HasValue)
                        {
                            earliestTimestamp = dp.TimeStamp;
                        }

                        latestTimestamp = dp.TimeStamp;

                        // Looked up again on every row because SetNamedRangeEnd replaces each
                        // name's entry in the collection, so the reference from the previous row
                        // no longer matches it. The match is exact and ignores case, unlike the
                        // prefix matching used for title fields.
                        TimeColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatatimecolumn");

                        MinValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdataminimumcolumn");

                        MaxValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatamaximumcolumn");

                        AvgValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdataavgcolumn");

                        if (TimeColumnNamedRegion != null)
                        {
                            // The target row is the range's first row plus the count of rows
                            // already written. For example, a range starting at row 5 with
                            // rowOffset 2 writes to row 7. The style comes from the range's first
                            // cell, so every written cell copies that template formatting.
                            int rowIndex = TimeColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = TimeColumnNamedRegion.Start.Column;
                            int styleID = TimeColumnNamedRegion.Worksheet.Cells[TimeColumnNamedRegion.Start.Address].StyleID;
                            // The post-increment makes rowIndex - 1 below equal to the row just
                            // written.
                            var cell = TimeColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.TimeStamp;
                            cell.StyleID = styleID;
                            // After n rows the range spans its start row through start + n - 1.
                            // For example, starting at row 5 and writing 3 rows gives rows 5 to 7.
                            SetNamedRangeEnd(p, TimeColumnNamedRegion, rowIndex - 1);
                        }

                        // Same write-and-extend pattern for the minimum column, which gets the
                        // data point's MinValue.
                        if (MinValueColumnNamedRegion != null)
                        {
                            int rowIndex = MinValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = MinValueColumnNamedRegion.Start.Column;
                            int styleID = MinValueColumnNamedRegion.Worksheet.Cells[MinValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = MinValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.MinValue;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, MinValueColumnNamedRegion, rowIndex - 1);
                        }

                        // Same pattern for the maximum column, which gets MaxValue.
                        if (MaxValueColumnNamedRegion != null)
                        {
                            int rowIndex = MaxValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = MaxValueColumnNamedRegion.Start.Column;
                            int styleID = MaxValueColumnNamedRegion.Worksheet.Cells[MaxValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = MaxValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];
                            cell.Value = dp.MaxValue;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, MaxValueColumnNamedRegion, rowIndex - 1);
                        }

                        // Same pattern for the average column, which gets AverageValue.
                        if (AvgValueColumnNamedRegion != null)
                        {
                            int rowIndex = AvgValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = AvgValueColumnNamedRegion.Start.Column;
                            int styleID = AvgValueColumnNamedRegion.Worksheet.Cells[AvgValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = AvgValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.AverageValue;

                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, AvgValueColumnNamedRegion, rowIndex - 1);
                        }

                        // Advanced only after an accepted row, once all columns for that row have
                        // been written.
                        rowOffset++;
                    }

                    line = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Same row loop as InsertData, plus the pitch, roll and yaw columns. The minimum and
        /// maximum columns are filled from running values shared across rows rather than from the
        /// data point's own fields.
        /// </summary>
        private void InsertDataLPRY(ExcelPackage p, out DateTime? earliestTimestamp, out DateTime? latestTimestamp, string tempFileName, DisplayUnit unit)
        {
            // Seeded with the opposite extremes of double. They are passed by reference to each
            // SpreadsheetDataPoint, and whatever it leaves in them is written to the min and max
            // columns for that row.
            double lastMax = Double.MinValue;
            double lastMin = Double.MaxValue;
            earliestTimestamp = null;
            latestTimestamp = null;

            using (StreamReader reader = new StreamReader(tempFileName))
            {
                int rowOffset = 0;
                string line = reader.ReadLine();

                while (line != null)
                {
                    line = line.Trim("\r\n\0".ToCharArray());
                    if (line.Length > 0 && !line.StartsWith("Time") && !line.StartsWith("Payout") && !line.StartsWith(_reportTypeMotion))
                    {
                        // This constructor takes the running extremes instead of the rlmMode flag
                        // used in InsertData.
                        SpreadsheetDataPoint dp =
                            new SpreadsheetDataPoint(line, unit.UnitMultiplier, ref lastMax, ref lastMin);

                        if (!earliestTimestamp.HasValue)
                        {
                            earliestTimestamp = dp.TimeStamp;
                        }

                        latestTimestamp = dp.TimeStamp;

                        // Re-looked up per row for the same reason as in InsertData. The pitch,
                        // roll and yaw names are looked up here as well.
                        TimeColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatatimecolumn");

                        MinValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdataminimumcolumn");

                        MaxValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatamaximumcolumn");

                        AvgValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdataavgcolumn");

                        PitchValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatapitchcolumn");

                        RollValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatarollcolumn");

                        YawValueColumnNamedRegion =
                            p.Workbook.Names.FirstOrDefault(n => n.Name.ToLower() == "sl_rawdatayawcolumn");

                        // The time column is written exactly as in InsertData.
                        if (TimeColumnNamedRegion != null)
                        {
                            int rowIndex = TimeColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = TimeColumnNamedRegion.Start.Column;
                            int styleID = TimeColumnNamedRegion.Worksheet.Cells[TimeColumnNamedRegion.Start.Address].StyleID;
                            var cell = TimeColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.TimeStamp;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, TimeColumnNamedRegion, rowIndex - 1);
                        }

                        if (MinValueColumnNamedRegion != null)
                        {
                            int rowIndex = MinValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = MinValueColumnNamedRegion.Start.Column;
                            int styleID = MinValueColumnNamedRegion.Worksheet.Cells[MinValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = MinValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            // Writes the running minimum after this row, not a per-row value.
                            cell.Value = lastMin;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, MinValueColumnNamedRegion, rowIndex - 1);
                        }

                        if (MaxValueColumnNamedRegion != null)
                        {
                            int rowIndex = MaxValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = MaxValueColumnNamedRegion.Start.Column;
                            int styleID = MaxValueColumnNamedRegion.Worksheet.Cells[MaxValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = MaxValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            // Writes the running maximum after this row.
                            cell.Value = lastMax;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, MaxValueColumnNamedRegion, rowIndex - 1);
                        }

                        // The average column is filled from the data point, as in InsertData.
                        if (AvgValueColumnNamedRegion != null)
                        {
                            int rowIndex = AvgValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = AvgValueColumnNamedRegion.Start.Column;
                            int styleID = AvgValueColumnNamedRegion.Worksheet.Cells[AvgValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = AvgValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.AverageValue;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, AvgValueColumnNamedRegion, rowIndex - 1);
                        }

                        // The pitch, roll and yaw columns follow the same write-and-extend
                        // pattern. Each is filled only if the template defines its name.
                        if (PitchValueColumnNamedRegion != null)
                        {
                            int rowIndex = PitchValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = PitchValueColumnNamedRegion.Start.Column;
                            int styleID = PitchValueColumnNamedRegion.Worksheet.Cells[PitchValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = PitchValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.PitchValue;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, PitchValueColumnNamedRegion, rowIndex - 1);
                        }

                        if (RollValueColumnNamedRegion != null)
                        {
                            int rowIndex = RollValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = RollValueColumnNamedRegion.Start.Column;
                            int styleID = RollValueColumnNamedRegion.Worksheet.Cells[RollValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = RollValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.RollValue;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, RollValueColumnNamedRegion, rowIndex - 1);
                        }

                        if (YawValueColumnNamedRegion != null)
                        {
                            int rowIndex = YawValueColumnNamedRegion.Start.Row + rowOffset;
                            int columnIndex = YawValueColumnNamedRegion.Start.Column;
                            int styleID = YawValueColumnNamedRegion.Worksheet.Cells[YawValueColumnNamedRegion.Start.Address].StyleID;
                            var cell = YawValueColumnNamedRegion.Worksheet.Cells[rowIndex++, columnIndex];

                            cell.Value = dp.YawValue;
                            cell.StyleID = styleID;
                            SetNamedRangeEnd(p, YawValueColumnNamedRegion, rowIndex - 1);
                        }

                        // Counts only accepted rows, keeping all seven columns aligned on the same
                        // sheet row.
                        rowOffset++;
                    }

                    line = reader.ReadLine();
                }
            }
        }

        /// <summary>
        /// Modify the end of a named region to a new length
        /// </summary>
        /// <param name="p">Excel package</param>
        /// <param name="range">Range to modify</param>
        /// <param name="rowNumber">Row number to end on</param>
        private void SetNamedRangeEnd(ExcelPackage p, ExcelNamedRange range, int rowNumber)
        {
            // Builds a replacement with the same name, sheet, start cell and end column, so the
            // range keeps its width and grows only downward. For example, B5:B5 with rowNumber 7
            // becomes B5:B7.
            ExcelNamedRange newRange = new ExcelNamedRange(range.Name,
                (ExcelWorksheet)null,
                range.Worksheet,
                new ExcelAddress(range.Start.Row, range.Start.Column, rowNumber, range.End.Column).Address,
                p.Workbook.Names.Count);

            // The old entry is removed before the new one is added under the same name, so the
            // collection holds a single range for it.
            p.Workbook.Names.Remove(range.Name);
            p.Workbook.Names.Add(range.Name, newRange);
        }
    }
}
