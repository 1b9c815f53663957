/*
 * Builds the XML tree of a line chart with one series and sets it as the content of the given
 * chart part of the spreadsheet. Every element is created first and then appended to its parent in
 * the order the chart schema expects. The finished ChartSpace root is handed to the part only at
 * the very end. The series takes its name from cell B1 of the 'Raw Data' sheet, its time
 * categories from column A and its values from column B, both from row 2 down to the class's
 * lastRowNumber. The line chart, the category axis and the value axis are tied together only
 * through matching numeric axis IDs.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;

namespace BaseStationNet
{
    /// <summary>
    /// Partial class along with GenerateSpreadsheet which has the XML that creates the Excel Spreadsheet
    /// </summary>
    internal partial class GenerateSpreadsheet
    {
        // Generates content of chartPart2.
        private void GenerateChartPart2Content(ChartPart chartPart2)
        {
            // ChartSpace is the root of the chart part. Declaring the c, a and r prefixes here
            // means every element below serializes under these short prefixes instead of repeating
            // the full namespace URIs.
            DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace1 = new DocumentFormat.OpenXml.Drawing.Charts.ChartSpace();
            chartSpace1.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartSpace1.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            chartSpace1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            // Date1904 false selects the 1900 date system, which governs how the time serial
            // numbers cached for column A are turned into clock times.
            DocumentFormat.OpenXml.Drawing.Charts.Date1904 date19042 = new DocumentFormat.OpenXml.Drawing.Charts.Date1904() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.EditingLanguage editingLanguage2 = new DocumentFormat.OpenXml.Drawing.Charts.EditingLanguage() { Val = "en-GB" };
            // RoundedCorners false gives the chart's outer border square corners.
            DocumentFormat.OpenXml.Drawing.Charts.RoundedCorners roundedCorners2 = new DocumentFormat.OpenXml.Drawing.Charts.RoundedCorners() { Val = false };

            // A reader takes the first Choice whose Requires prefixes it understands and otherwise
            // uses the Fallback. The mc prefix is declared on this wrapper so the wrapper itself
            // can be recognised.
            AlternateContent alternateContent2 = new AlternateContent();
            alternateContent2.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");

            // The c14 prefix named in Requires must be declared on this Choice. If it were not,
            // the requirement could not be resolved and every reader would drop to the fallback.
            AlternateContentChoice alternateContentChoice2 = new AlternateContentChoice() { Requires = "c14" };
            alternateContentChoice2.AddNamespaceDeclaration("c14", "http://schemas.microsoft.com/office/drawing/2007/8/2/chart");

            // Readers that understand c14 take chart style 102 from the Office 2010 chart
            // namespace.
            DocumentFormat.OpenXml.Office2010.Drawing.Charts.Style style1 = new DocumentFormat.OpenXml.Office2010.Drawing.Charts.Style() { Val = (byte)102U };

            alternateContentChoice2.Append(style1);

            AlternateContentFallback alternateContentFallback2 = new AlternateContentFallback();
            // Readers without c14 support get chart style 2 from the base chart schema. Only one
            // of the two styles takes effect, because both sit in the same AlternateContent slot.
            DocumentFormat.OpenXml.Drawing.Charts.Style style2 = new DocumentFormat.OpenXml.Drawing.Charts.Style() { Val = (byte)2U };

            alternateContentFallback2.Append(style2);

            alternateContent2.Append(alternateContentChoice2);
            alternateContent2.Append(alternateContentFallback2);

            // Chart collects the title, plot area, legend and display options. It is filled near
            // the end, once all of those parts have been built.
            DocumentFormat.OpenXml.Drawing.Charts.Chart chart1 = new DocumentFormat.OpenXml.Drawing.Charts.Chart();

            // The title holds only a layout and an overlay flag and has no text of its own.
            // Overlay false keeps the title from being drawn on top of the plot area.
            DocumentFormat.OpenXml.Drawing.Charts.Title title1 = new DocumentFormat.OpenXml.Drawing.Charts.Title();
            DocumentFormat.OpenXml.Drawing.Charts.Layout layout1 = new DocumentFormat.OpenXml.Drawing.Charts.Layout();
            DocumentFormat.OpenXml.Drawing.Charts.Overlay overlay1 = new DocumentFormat.OpenXml.Drawing.Charts.Overlay() { Val = false };

            title1.Append(layout1);
            title1.Append(overlay1);
            DocumentFormat.OpenXml.Drawing.Charts.AutoTitleDeleted autoTitleDeleted1 = new DocumentFormat.OpenXml.Drawing.Charts.AutoTitleDeleted() { Val = false };

            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea1 = new DocumentFormat.OpenXml.Drawing.Charts.PlotArea();
            DocumentFormat.OpenXml.Drawing.Charts.Layout layout2 = new DocumentFormat.OpenXml.Drawing.Charts.Layout();

            // Standard grouping plots the series at its own values without stacking. VaryColors
            // false keeps one colour across all points of the series.
            DocumentFormat.OpenXml.Drawing.Charts.LineChart lineChart1 = new DocumentFormat.OpenXml.Drawing.Charts.LineChart();
            DocumentFormat.OpenXml.Drawing.Charts.Grouping grouping1 = new DocumentFormat.OpenXml.Drawing.Charts.Grouping() { Val = DocumentFormat.OpenXml.Drawing.Charts.GroupingValues.Standard };
            DocumentFormat.OpenXml.Drawing.Charts.VaryColors varyColors1 = new DocumentFormat.OpenXml.Drawing.Charts.VaryColors() { Val = false };

            DocumentFormat.OpenXml.Drawing.Charts.LineChartSeries lineChartSeries1 = new DocumentFormat.OpenXml.Drawing.Charts.LineChartSeries();
            // Index and Order 0 make this the first and only series. Adding a second series would
            // need distinct values for both elements.
            DocumentFormat.OpenXml.Drawing.Charts.Index index1 = new DocumentFormat.OpenXml.Drawing.Charts.Index() { Val = (uint)0U };
            DocumentFormat.OpenXml.Drawing.Charts.Order order1 = new DocumentFormat.OpenXml.Drawing.Charts.Order() { Val = (uint)0U };

            DocumentFormat.OpenXml.Drawing.Charts.SeriesText seriesText1 = new DocumentFormat.OpenXml.Drawing.Charts.SeriesText();

            // The series name is a string reference: the formula points at header cell B1, and the
            // cache holds text a reader can display without evaluating the formula.
            DocumentFormat.OpenXml.Drawing.Charts.StringReference stringReference1 = new DocumentFormat.OpenXml.Drawing.Charts.StringReference();
            DocumentFormat.OpenXml.Drawing.Charts.Formula formula1 = new DocumentFormat.OpenXml.Drawing.Charts.Formula();
            formula1.Text = "'Raw Data'!$B$1";

            DocumentFormat.OpenXml.Drawing.Charts.StringCache stringCache1 = new DocumentFormat.OpenXml.Drawing.Charts.StringCache();
            // The point count of 1 must agree with the single StringPoint, index 0, appended to
            // this cache below.
            DocumentFormat.OpenXml.Drawing.Charts.PointCount pointCount1 = new DocumentFormat.OpenXml.Drawing.Charts.PointCount() { Val = (uint)1U };

            DocumentFormat.OpenXml.Drawing.Charts.StringPoint stringPoint1 = new DocumentFormat.OpenXml.Drawing.Charts.StringPoint() { Index = (uint)0U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue1 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            // The cached name is built at run time from Unit.UnitLabel, so a label of "x" gives
            // "Average (x)". string.Concat treats a null label as empty, which would give "Average
            // ()".
            numericValue1.Text = string.Concat("Average (", Unit.UnitLabel, ")");

            // NumericValue is the SDK class for the v element, which string points also use to
            // hold their text.
            stringPoint1.Append(numericValue1);

            stringCache1.Append(pointCount1);
            stringCache1.Append(stringPoint1);

            stringReference1.Append(formula1);
            stringReference1.Append(stringCache1);

            seriesText1.Append(stringReference1);

            DocumentFormat.OpenXml.Drawing.Charts.Marker marker1 = new DocumentFormat.OpenXml.Drawing.Charts.Marker();
            // The marker symbol is set per series; the chart-level ShowMarker further down is
            // true, so markers are not suppressed for the whole chart.
            DocumentFormat.OpenXml.Drawing.Charts.Symbol symbol1 = new DocumentFormat.OpenXml.Drawing.Charts.Symbol() { Val = DocumentFormat.OpenXml.Drawing.Charts.MarkerStyleValues.Picture };

            marker1.Append(symbol1);

            // The categories use a number reference rather than a string reference because column
            // A holds numeric time serials. The format code below turns those serials into the
            // displayed times.
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData categoryAxisData1 = new DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData();

            DocumentFormat.OpenXml.Drawing.Charts.NumberReference numberReference1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberReference();
            DocumentFormat.OpenXml.Drawing.Charts.Formula formula2 = new DocumentFormat.OpenXml.Drawing.Charts.Formula();
            // The range starts at row 2 to skip the header row and ends at lastRowNumber; with
            // lastRowNumber 5 the formula is 'Raw Data'!$A$2:$A$5, four cells. The values formula
            // must use the same end row so categories and values pair up row by row.
            formula2.Text = "'Raw Data'!$A$2:$A$" + lastRowNumber;


            DocumentFormat.OpenXml.Drawing.Charts.NumberingCache numberingCache1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingCache();
            DocumentFormat.OpenXml.Drawing.Charts.FormatCode formatCode1 = new DocumentFormat.OpenXml.Drawing.Charts.FormatCode();
            // The C# literal "\\ " yields a backslash followed by a space. In an Excel number
            // format this shows a literal space before the AM/PM marker.
            formatCode1.Text = "[$-F400]h:mm:ss\\ AM/PM";
            // The cache point count must equal the number of NumericPoint elements appended below,
            // here four. These cached literals do not change with lastRowNumber; the formula above
            // is what links the series to the sheet range.
            DocumentFormat.OpenXml.Drawing.Charts.PointCount pointCount2 = new DocumentFormat.OpenXml.Drawing.Charts.PointCount() { Val = (uint)4U };

            // Each point's Index is its position within the referenced range, so indices 0 to 3
            // correspond to rows 2 to 5 of column A.
            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint1 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)0U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue2 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue2.Text = "11214.588078703704";

            numericPoint1.Append(numericValue2);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint2 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)1U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue3 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue3.Text = "11214.588125";

            numericPoint2.Append(numericValue3);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint3 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)2U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue4 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue4.Text = "11214.588171296296";

            numericPoint3.Append(numericValue4);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint4 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)3U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue5 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue5.Text = "11214.588229166666";

            numericPoint4.Append(numericValue5);

            // The format code and point count must precede the points inside a numbering cache;
            // the append order here follows that sequence.
            numberingCache1.Append(formatCode1);
            numberingCache1.Append(pointCount2);
            numberingCache1.Append(numericPoint1);
            numberingCache1.Append(numericPoint2);
            numberingCache1.Append(numericPoint3);
            numberingCache1.Append(numericPoint4);

            // Inside a number reference the formula comes first and its cache second.
            numberReference1.Append(formula2);
            numberReference1.Append(numberingCache1);

            categoryAxisData1.Append(numberReference1);

            // Values are linked to the sheet the same way as the categories: a formula plus a
            // cache of numbers, held in a number reference.
            DocumentFormat.OpenXml.Drawing.Charts.Values values1 = new DocumentFormat.OpenXml.Drawing.Charts.Values();

            DocumentFormat.OpenXml.Drawing.Charts.NumberReference numberReference2 = new DocumentFormat.OpenXml.Drawing.Charts.NumberReference();
            DocumentFormat.OpenXml.Drawing.Charts.Formula formula3 = new DocumentFormat.OpenXml.Drawing.Charts.Formula();
            // This uses the same rows as the category formula but column B, so the time in row n
            // of column A is paired with the value in row n of column B.
            formula3.Text = "'Raw Data'!$B$2:$B$" + lastRowNumber;

            DocumentFormat.OpenXml.Drawing.Charts.NumberingCache numberingCache2 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingCache();
            DocumentFormat.OpenXml.Drawing.Charts.FormatCode formatCode2 = new DocumentFormat.OpenXml.Drawing.Charts.FormatCode();
            // "General" shows the values with the default number display and no fixed decimals or
            // units.
            formatCode2.Text = "General";
            // The four cached values line up index by index with the four cached categories above;
            // both counts must change together.
            DocumentFormat.OpenXml.Drawing.Charts.PointCount pointCount3 = new DocumentFormat.OpenXml.Drawing.Charts.PointCount() { Val = (uint)4U };

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint5 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)0U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue6 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue6.Text = "0.871";

            numericPoint5.Append(numericValue6);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint6 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)1U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue7 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue7.Text = "0.35399999999999998";

            numericPoint6.Append(numericValue7);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint7 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)2U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue8 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue8.Text = "0.35399999999999998";

            numericPoint7.Append(numericValue8);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint8 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (uint)3U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue9 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue9.Text = "0.35399999999999998";

            numericPoint8.Append(numericValue9);

            numberingCache2.Append(formatCode2);
            numberingCache2.Append(pointCount3);
            numberingCache2.Append(numericPoint5);
            numberingCache2.Append(numericPoint6);
            numberingCache2.Append(numericPoint7);
            numberingCache2.Append(numericPoint8);

            numberReference2.Append(formula3);
            numberReference2.Append(numberingCache2);

            values1.Append(numberReference2);
            // Smooth false draws straight segments between consecutive points of this series.
            DocumentFormat.OpenXml.Drawing.Charts.Smooth smooth1 = new DocumentFormat.OpenXml.Drawing.Charts.Smooth() { Val = false };

            // These appends follow the schema's series sequence: index, order, name, marker,
            // categories, values, smooth. Reordering them, for example putting values before
            // categories, produces a series element that does not match the schema.
            lineChartSeries1.Append(index1);
            lineChartSeries1.Append(order1);
            lineChartSeries1.Append(seriesText1);
            lineChartSeries1.Append(marker1);
            lineChartSeries1.Append(categoryAxisData1);
            lineChartSeries1.Append(values1);
            lineChartSeries1.Append(smooth1);

            // Every label flag is false, so no data labels are drawn on any point.
            DocumentFormat.OpenXml.Drawing.Charts.DataLabels dataLabels1 = new DocumentFormat.OpenXml.Drawing.Charts.DataLabels();
            DocumentFormat.OpenXml.Drawing.Charts.ShowLegendKey showLegendKey1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowLegendKey() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowValue showValue1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowValue() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowCategoryName showCategoryName1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowCategoryName() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowSeriesName showSeriesName1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowSeriesName() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowPercent showPercent1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowPercent() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.ShowBubbleSize showBubbleSize1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowBubbleSize() { Val = false };

            dataLabels1.Append(showLegendKey1);
            dataLabels1.Append(showValue1);
            dataLabels1.Append(showCategoryName1);
            dataLabels1.Append(showSeriesName1);
            dataLabels1.Append(showPercent1);
            dataLabels1.Append(showBubbleSize1);
            // ShowMarker true allows point markers across the line chart; the chart-level Smooth
            // false matches the series setting.
            DocumentFormat.OpenXml.Drawing.Charts.ShowMarker showMarker1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowMarker() { Val = true };
            DocumentFormat.OpenXml.Drawing.Charts.Smooth smooth2 = new DocumentFormat.OpenXml.Drawing.Charts.Smooth() { Val = false };
            // These two IDs bind the line chart to its axes. 150234240 must equal the category
            // axis's AxisId and 150236544 the value axis's AxisId. Changing one number here
            // without changing the matching AxisId and CrossingAxis below leaves the chart
            // pointing at an axis that does not exist.
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId1 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (uint)150234240U };
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId2 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (uint)150236544U };

            lineChart1.Append(grouping1);
            lineChart1.Append(varyColors1);
            lineChart1.Append(lineChartSeries1);
            lineChart1.Append(dataLabels1);
            lineChart1.Append(showMarker1);
            lineChart1.Append(smooth2);
            lineChart1.Append(axisId1);
            lineChart1.Append(axisId2);

            // The category axis runs along the bottom and shows the times taken from column A.
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis categoryAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis();
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId3 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (uint)150234240U };

            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling1 = new DocumentFormat.OpenXml.Drawing.Charts.Scaling();
            // MinMax keeps the categories in sheet order: the first category, row 2, sits at the
            // left and later rows extend to the right.
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation1 = new DocumentFormat.OpenXml.Drawing.Charts.Orientation() { Val = DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MinMax };

            scaling1.Append(orientation1);
            // Delete false keeps the axis visible, with its labels and tick marks drawn.
            DocumentFormat.OpenXml.Drawing.Charts.Delete delete1 = new DocumentFormat.OpenXml.Drawing.Charts.Delete() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.AxisPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Bottom };
            // SourceLinked true makes the tick labels take their number format from the source
            // cells. The FormatCode given here is the same time format as the category cache, so
            // both agree.
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat() { FormatCode = "[$-F400]h:mm:ss\\ AM/PM", SourceLinked = true };
            DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark majorTickMark1 = new DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.Outside };
            DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark minorTickMark1 = new DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.None };
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.NextTo };
            // CrossingAxis names the value axis's ID, and the value axis names this axis's ID
            // back; that pairing is what makes the two axes cross each other.
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis() { Val = (uint)150236544U };
            // AutoZero lets the category axis cross the value axis at zero when zero lies within
            // the value range.
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses1 = new DocumentFormat.OpenXml.Drawing.Charts.Crosses() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero };
            DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled autoLabeled1 = new DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled() { Val = true };
            DocumentFormat.OpenXml.Drawing.Charts.LabelAlignment labelAlignment1 = new DocumentFormat.OpenXml.Drawing.Charts.LabelAlignment() { Val = DocumentFormat.OpenXml.Drawing.Charts.LabelAlignmentValues.Center };
            // LabelOffset 100 places tick labels at 100 percent of the default distance from the
            // axis, and the alignment centres each label under its tick.
            DocumentFormat.OpenXml.Drawing.Charts.LabelOffset labelOffset1 = new DocumentFormat.OpenXml.Drawing.Charts.LabelOffset() { Val = (ushort)100U };
            DocumentFormat.OpenXml.Drawing.Charts.NoMultiLevelLabels noMultiLevelLabels1 = new DocumentFormat.OpenXml.Drawing.Charts.NoMultiLevelLabels() { Val = false };

            categoryAxis1.Append(axisId3);
            categoryAxis1.Append(scaling1);
            categoryAxis1.Append(delete1);
            categoryAxis1.Append(axisPosition1);
            categoryAxis1.Append(numberingFormat1);
            categoryAxis1.Append(majorTickMark1);
            categoryAxis1.Append(minorTickMark1);
            categoryAxis1.Append(tickLabelPosition1);
            categoryAxis1.Append(crossingAxis1);
            categoryAxis1.Append(crosses1);
            categoryAxis1.Append(autoLabeled1);
            categoryAxis1.Append(labelAlignment1);
            categoryAxis1.Append(labelOffset1);
            categoryAxis1.Append(noMultiLevelLabels1);

            // The value axis sits on the left and carries the numeric scale for the column B
            // values.
            DocumentFormat.OpenXml.Drawing.Charts.ValueAxis valueAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.ValueAxis();
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId4 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (uint)150236544U };

            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling2 = new DocumentFormat.OpenXml.Drawing.Charts.Scaling();
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation2 = new DocumentFormat.OpenXml.Drawing.Charts.Orientation() { Val = DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MinMax };

            scaling2.Append(orientation2);
            DocumentFormat.OpenXml.Drawing.Charts.Delete delete2 = new DocumentFormat.OpenXml.Drawing.Charts.Delete() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition2 = new DocumentFormat.OpenXml.Drawing.Charts.AxisPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Left };
            // An empty MajorGridlines element draws a horizontal line at each major unit of the
            // value axis, using the default line formatting.
            DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines majorGridlines1 = new DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines();
            // SourceLinked true with "General" shows the value tick labels in the format of the
            // source cells in column B.
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat2 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat() { FormatCode = "General", SourceLinked = true };
            DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark majorTickMark2 = new DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.Outside };
            DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark minorTickMark2 = new DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.None };
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition2 = new DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.NextTo };
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis2 = new DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis() { Val = (uint)150234240U };
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses2 = new DocumentFormat.OpenXml.Drawing.Charts.Crosses() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero };
            // CrossBetween Between makes the value axis cross between categories, so each point
            // sits in the middle of its category slot rather than on a tick.
            DocumentFormat.OpenXml.Drawing.Charts.CrossBetween crossBetween1 = new DocumentFormat.OpenXml.Drawing.Charts.CrossBetween() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossBetweenValues.Between };

            valueAxis1.Append(axisId4);
            valueAxis1.Append(scaling2);
            valueAxis1.Append(delete2);
            valueAxis1.Append(axisPosition2);
            valueAxis1.Append(majorGridlines1);
            valueAxis1.Append(numberingFormat2);
            valueAxis1.Append(majorTickMark2);
            valueAxis1.Append(minorTickMark2);
            valueAxis1.Append(tickLabelPosition2);
            valueAxis1.Append(crossingAxis2);
            valueAxis1.Append(crosses2);
            valueAxis1.Append(crossBetween1);

            // The plot area holds its layout first, then the chart type, then its axes. Both axes
            // have to be present here for the axis IDs in the line chart to resolve.
            plotArea1.Append(layout2);
            plotArea1.Append(lineChart1);
            plotArea1.Append(categoryAxis1);
            plotArea1.Append(valueAxis1);

            DocumentFormat.OpenXml.Drawing.Charts.Legend legend1 = new DocumentFormat.OpenXml.Drawing.Charts.Legend();
            // The legend is placed on the right, and Overlay false keeps it outside the plot area
            // instead of covering the line.
            DocumentFormat.OpenXml.Drawing.Charts.LegendPosition legendPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.LegendPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.LegendPositionValues.Right };
            DocumentFormat.OpenXml.Drawing.Charts.Layout layout3 = new DocumentFormat.OpenXml.Drawing.Charts.Layout();
            DocumentFormat.OpenXml.Drawing.Charts.Overlay overlay2 = new DocumentFormat.OpenXml.Drawing.Charts.Overlay() { Val = false };

            legend1.Append(legendPosition1);
            legend1.Append(layout3);
            legend1.Append(overlay2);
            // PlotVisibleOnly true leaves out cells in hidden rows or columns of the range.
            DocumentFormat.OpenXml.Drawing.Charts.PlotVisibleOnly plotVisibleOnly1 = new DocumentFormat.OpenXml.Drawing.Charts.PlotVisibleOnly() { Val = true };
            // Gap breaks the line wherever a cell in the range is empty, instead of plotting that
            // cell as zero.
            DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAs displayBlanksAs1 = new DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAs() { Val = DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAsValues.Gap };
            DocumentFormat.OpenXml.Drawing.Charts.ShowDataLabelsOverMaximum showDataLabelsOverMaximum1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowDataLabelsOverMaximum() { Val = false };

            // The Chart children are appended in the schema's order: title, auto-title flag, plot
            // area, legend, then the display options.
            chart1.Append(title1);
            chart1.Append(autoTitleDeleted1);
            chart1.Append(plotArea1);
            chart1.Append(legend1);
            chart1.Append(plotVisibleOnly1);
            chart1.Append(displayBlanksAs1);
            chart1.Append(showDataLabelsOverMaximum1);

            // The print settings apply when the chart is printed on its own page. They hold an
            // empty header and footer, page margins in inches and a page setup left at its
            // defaults.
            DocumentFormat.OpenXml.Drawing.Charts.PrintSettings printSettings1 = new DocumentFormat.OpenXml.Drawing.Charts.PrintSettings();
            DocumentFormat.OpenXml.Drawing.Charts.HeaderFooter headerFooter1 = new DocumentFormat.OpenXml.Drawing.Charts.HeaderFooter();
            DocumentFormat.OpenXml.Drawing.Charts.PageMargins pageMargins1 = new DocumentFormat.OpenXml.Drawing.Charts.PageMargins() { Left = 0.6D, Right = 0.6D, Top = 0.7D, Bottom = 0.7D, Header = 0.3D, Footer = 0.3D };
            DocumentFormat.OpenXml.Drawing.Charts.PageSetup pageSetup1 = new DocumentFormat.OpenXml.Drawing.Charts.PageSetup();

            printSettings1.Append(headerFooter1);
            printSettings1.Append(pageMargins1);
            printSettings1.Append(pageSetup1);

            // The ChartSpace children follow the schema's order, with the AlternateContent wrapper
            // standing where the single style element would otherwise go.
            chartSpace1.Append(date19042);
            chartSpace1.Append(editingLanguage2);
            chartSpace1.Append(roundedCorners2);
            chartSpace1.Append(alternateContent2);
            chartSpace1.Append(chart1);
            chartSpace1.Append(printSettings1);

            // Setting this root element attaches the whole tree to the part. Nothing built above
            // belongs to the package until this line runs.
            chartPart2.ChartSpace = chartSpace1;
        }
    }
}
