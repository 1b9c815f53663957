/*
 * Builds, in memory, the whole DrawingML chart part for a single-series line chart and installs it
 * as the root of the given chart part. The series reads its name from cell C1 of the 'Raw Data'
 * sheet, its time categories from column A and its values from column C. Both ranges run from row
 * 2 to the lastRowNumber field. Every element is created first and then appended bottom-up: points
 * into caches, caches into references, the series into the line chart, the chart and axes into the
 * plot area, and finally everything into the chart space. The order of each group of Append calls
 * follows the child order fixed by the chart schema.
 */
using DocumentFormat.OpenXml;
using System;
using System.Linq;
using DocumentFormat.OpenXml.Drawing.Charts;

namespace BaseStationNet
{
    partial class GenerateSpreadsheet
    {
        // Generates content of chartPart1.
        private void GenerateChartPart1Content(DocumentFormat.OpenXml.Packaging.ChartPart chartPart1)
        {
            // ChartSpace is the root element of the chart part. It collects the chart settings,
            // the chart and the print settings appended at the end of the method.
            DocumentFormat.OpenXml.Drawing.Charts.ChartSpace chartSpace1 = new DocumentFormat.OpenXml.Drawing.Charts.ChartSpace();
            // Declaring the c, a and r prefixes on the root lets every descendant serialise with
            // those short prefixes instead of repeating namespace declarations.
            chartSpace1.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartSpace1.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");
            chartSpace1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            // Val = false selects the 1900 date system, which determines how the serial numbers on
            // the time-formatted category axis turn into clock times.
            DocumentFormat.OpenXml.Drawing.Charts.Date1904 date19041 = new DocumentFormat.OpenXml.Drawing.Charts.Date1904() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.EditingLanguage editingLanguage1 = new DocumentFormat.OpenXml.Drawing.Charts.EditingLanguage() { Val = "en-GB" };
            DocumentFormat.OpenXml.Drawing.Charts.RoundedCorners roundedCorners1 = new DocumentFormat.OpenXml.Drawing.Charts.RoundedCorners() { Val = false };

            // The markup-compatibility wrapper lets a consumer pick between an extended element
            // and a plain one. The mc prefix is declared here because both the Choice and the
            // Fallback elements live in that namespace.
            DocumentFormat.OpenXml.AlternateContent alternateContent1 = new AlternateContent();
            alternateContent1.AddNamespaceDeclaration("mc", "http://schemas.openxmlformats.org/markup-compatibility/2006");

            // Requires names the c14 prefix, so that prefix must be declared in scope; the next
            // line declares it on the Choice itself. Consumers that understand that namespace use
            // this branch, and all others use the Fallback.
            AlternateContentChoice alternateContentChoice1 = new AlternateContentChoice() { Requires = "c14" };
            alternateContentChoice1.AddNamespaceDeclaration("c14", "http://schemas.microsoft.com/office/drawing/2007/8/2/chart");
            // The cast to byte matches the Style element's byte-typed Val. The extended style
            // lives in the Office 2010 chart namespace, unlike the plain style in the fallback.
            DocumentFormat.OpenXml.Office2010.Drawing.Charts.Style style1 = new DocumentFormat.OpenXml.Office2010.Drawing.Charts.Style() { Val = (byte)102 };

            alternateContentChoice1.Append(style1);

            // The fallback carries the same setting as a standard chart Style element, so
            // consumers without c14 support still get a valid style.
            DocumentFormat.OpenXml.AlternateContentFallback alternateContentFallback1 = new DocumentFormat.OpenXml.AlternateContentFallback();
            DocumentFormat.OpenXml.Drawing.Charts.Style style2 = new DocumentFormat.OpenXml.Drawing.Charts.Style() { Val = (byte)2 };

            alternateContentFallback1.Append(style2);

            // The Choice must precede the Fallback inside AlternateContent, which is why they are
            // appended in this order.
            alternateContent1.Append(alternateContentChoice1);
            alternateContent1.Append(alternateContentFallback1);

            // The chart element gathers the title, plot area, legend and display options assembled
            // below, and is appended to the chart space only at the end.
            DocumentFormat.OpenXml.Drawing.Charts.Chart chart1 = new DocumentFormat.OpenXml.Drawing.Charts.Chart();

            // The title holds only a layout and an overlay flag, with no text. Together with
            // AutoTitleDeleted = false below, this leaves the title text to the consuming
            // application.
            DocumentFormat.OpenXml.Drawing.Charts.Title title1 = new DocumentFormat.OpenXml.Drawing.Charts.Title();
            DocumentFormat.OpenXml.Drawing.Charts.Layout layout1 = new DocumentFormat.OpenXml.Drawing.Charts.Layout();
            DocumentFormat.OpenXml.Drawing.Charts.Overlay overlay1 = new DocumentFormat.OpenXml.Drawing.Charts.Overlay() { Val = false };

            title1.Append(layout1);
            title1.Append(overlay1);
            // False means the automatic title is not suppressed. If this were true, the empty
            // title element above would produce no visible heading.
            DocumentFormat.OpenXml.Drawing.Charts.AutoTitleDeleted autoTitleDeleted1 = new DocumentFormat.OpenXml.Drawing.Charts.AutoTitleDeleted() { Val = false };

            // The plot area owns the chart-type element and the two axes. Its Layout is empty, so
            // positioning is automatic.
            DocumentFormat.OpenXml.Drawing.Charts.PlotArea plotArea1 = new DocumentFormat.OpenXml.Drawing.Charts.PlotArea();
            DocumentFormat.OpenXml.Drawing.Charts.Layout layout2 = new DocumentFormat.OpenXml.Drawing.Charts.Layout();

            // A standard grouping means each series is drawn at its own values, not stacked or
            // shown as a percentage.
            DocumentFormat.OpenXml.Drawing.Charts.LineChart lineChart1 = new DocumentFormat.OpenXml.Drawing.Charts.LineChart();
            DocumentFormat.OpenXml.Drawing.Charts.Grouping grouping1 = new DocumentFormat.OpenXml.Drawing.Charts.Grouping() { Val = DocumentFormat.OpenXml.Drawing.Charts.GroupingValues.Standard };

            // With VaryColors off, all points of the single series share one colour.
            DocumentFormat.OpenXml.Drawing.Charts.VaryColors varyColors1 = new DocumentFormat.OpenXml.Drawing.Charts.VaryColors() { Val = false };

            // The series' Index and Order are both 0 because it is the first and only series in
            // this chart.
            DocumentFormat.OpenXml.Drawing.Charts.LineChartSeries lineChartSeries1 = new DocumentFormat.OpenXml.Drawing.Charts.LineChartSeries();
            DocumentFormat.OpenXml.Drawing.Charts.Index index1 = new DocumentFormat.OpenXml.Drawing.Charts.Index() { Val = (UInt32Value)0U };
            DocumentFormat.OpenXml.Drawing.Charts.Order order1 = new DocumentFormat.OpenXml.Drawing.Charts.Order() { Val = (UInt32Value)0U };

            // The series name is a string reference. The formula points at the header cell, and
            // the cache stores the text shown until the reference is re-read.
            DocumentFormat.OpenXml.Drawing.Charts.SeriesText seriesText1 = new DocumentFormat.OpenXml.Drawing.Charts.SeriesText();
            DocumentFormat.OpenXml.Drawing.Charts.StringReference stringReference1 = new DocumentFormat.OpenXml.Drawing.Charts.StringReference();
            DocumentFormat.OpenXml.Drawing.Charts.Formula formula1 = new DocumentFormat.OpenXml.Drawing.Charts.Formula();
            // The sheet name is quoted because it contains a space. The dollar signs make the
            // reference absolute.
            formula1.Text = "'Raw Data'!$C$1";

            // PointCount 1 matches the single cached string point appended below.
            DocumentFormat.OpenXml.Drawing.Charts.StringCache stringCache1 = new DocumentFormat.OpenXml.Drawing.Charts.StringCache();
            DocumentFormat.OpenXml.Drawing.Charts.PointCount pointCount1 = new DocumentFormat.OpenXml.Drawing.Charts.PointCount() { Val = (UInt32Value)1U };

            // Inside a string cache each point still stores its text in a NumericValue object,
            // which is the SDK class for the shared c:v element.
            DocumentFormat.OpenXml.Drawing.Charts.StringPoint stringPoint1 = new DocumentFormat.OpenXml.Drawing.Charts.StringPoint() { Index = (UInt32Value)0U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue1 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            // The cached name is built from the shared Unit.UnitLabel. The series name in the
            // legend therefore shows that label in brackets after the word Minimum, until the
            // reference to C1 is re-read.
            numericValue1.Text = "Minimum (" + Unit.UnitLabel + ")";

            stringPoint1.Append(numericValue1);

            stringCache1.Append(pointCount1);
            stringCache1.Append(stringPoint1);

            stringReference1.Append(formula1);
            stringReference1.Append(stringCache1);

            seriesText1.Append(stringReference1);

            // The series marker uses the Picture symbol style. The chart-level ShowMarker flag
            // appended later must stay true for series markers to be drawn.
            DocumentFormat.OpenXml.Drawing.Charts.Marker marker1 = new DocumentFormat.OpenXml.Drawing.Charts.Marker();
            DocumentFormat.OpenXml.Drawing.Charts.Symbol symbol1 = new DocumentFormat.OpenXml.Drawing.Charts.Symbol() { Val = DocumentFormat.OpenXml.Drawing.Charts.MarkerStyleValues.Picture };

            marker1.Append(symbol1);

            // The category (x) data is a numeric reference, not a string reference, because column
            // A holds time values formatted as clock times.
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData categoryAxisData1 = new DocumentFormat.OpenXml.Drawing.Charts.CategoryAxisData();

            DocumentFormat.OpenXml.Drawing.Charts.NumberReference numberReference1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberReference();
            DocumentFormat.OpenXml.Drawing.Charts.Formula formula2 = new DocumentFormat.OpenXml.Drawing.Charts.Formula();
            // The range starts at row 2 because row 1 holds headers, matching the C1 name
            // reference. With lastRowNumber = 5, the formula becomes 'Raw Data'!$A$2:$A$5,
            // covering four rows.
            formula2.Text = "'Raw Data'!$A$2:$A$" + lastRowNumber;

            // The cache holds four fixed points with fixed values. Only the formula follows
            // lastRowNumber; these cached numbers are used only until the reference is
            // re-evaluated.
            DocumentFormat.OpenXml.Drawing.Charts.NumberingCache numberingCache1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingCache();
            DocumentFormat.OpenXml.Drawing.Charts.FormatCode formatCode1 = new DocumentFormat.OpenXml.Drawing.Charts.FormatCode();
            // The C# escape \\ yields one backslash, which in a spreadsheet number format makes
            // the following space literal. The resulting text is the same format code as the
            // category axis's NumberingFormat below.
            formatCode1.Text = "[$-F400]h:mm:ss\\ AM/PM";
            // PointCount must agree with the number of NumericPoint children appended to this
            // cache, which is four here.
            DocumentFormat.OpenXml.Drawing.Charts.PointCount pointCount2 = new DocumentFormat.OpenXml.Drawing.Charts.PointCount() { Val = (UInt32Value)4U };

            // Point indexes are zero-based and run 0 to 3, matching the four cached points. Each
            // value is stored as text.
            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint1 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)0U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue2 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue2.Text = "11214.588078703704";

            numericPoint1.Append(numericValue2);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint2 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)1U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue3 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue3.Text = "11214.588125";

            numericPoint2.Append(numericValue3);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint3 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)2U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue4 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue4.Text = "11214.588171296296";

            numericPoint3.Append(numericValue4);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint4 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)3U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue5 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue5.Text = "11214.588229166666";

            numericPoint4.Append(numericValue5);

            numberingCache1.Append(formatCode1);
            numberingCache1.Append(pointCount2);
            numberingCache1.Append(numericPoint1);
            numberingCache1.Append(numericPoint2);
            numberingCache1.Append(numericPoint3);
            numberingCache1.Append(numericPoint4);

            numberReference1.Append(formula2);
            numberReference1.Append(numberingCache1);

            categoryAxisData1.Append(numberReference1);

            // Values holds the series' y data in the same shape as the category data: a reference
            // formula plus a numbering cache.
            DocumentFormat.OpenXml.Drawing.Charts.Values values1 = new DocumentFormat.OpenXml.Drawing.Charts.Values();

            DocumentFormat.OpenXml.Drawing.Charts.NumberReference numberReference2 = new DocumentFormat.OpenXml.Drawing.Charts.NumberReference();
            DocumentFormat.OpenXml.Drawing.Charts.Formula formula3 = new DocumentFormat.OpenXml.Drawing.Charts.Formula();
            // The row span must match the category range so that each value in column C pairs with
            // the time in the same row of column A. Both ranges use lastRowNumber.
            formula3.Text = "'Raw Data'!$C$2:$C$" + lastRowNumber;

            DocumentFormat.OpenXml.Drawing.Charts.NumberingCache numberingCache2 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingCache();
            DocumentFormat.OpenXml.Drawing.Charts.FormatCode formatCode2 = new DocumentFormat.OpenXml.Drawing.Charts.FormatCode();
            // A General format code leaves the values without special formatting, which matches
            // the value axis's NumberingFormat.
            formatCode2.Text = "General";
            DocumentFormat.OpenXml.Drawing.Charts.PointCount pointCount3 = new DocumentFormat.OpenXml.Drawing.Charts.PointCount() { Val = (UInt32Value)4U };

            // These four cached values pair by index with the four cached category points, so
            // index 0 here belongs with index 0 there.
            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint5 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)0U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue6 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue6.Text = "0.55500000000000005";

            numericPoint5.Append(numericValue6);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint6 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)1U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue7 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue7.Text = "0.35399999999999998";

            numericPoint6.Append(numericValue7);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint7 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)2U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue8 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue8.Text = "0.35399999999999998";

            numericPoint7.Append(numericValue8);

            DocumentFormat.OpenXml.Drawing.Charts.NumericPoint numericPoint8 = new DocumentFormat.OpenXml.Drawing.Charts.NumericPoint() { Index = (UInt32Value)3U };
            DocumentFormat.OpenXml.Drawing.Charts.NumericValue numericValue9 = new DocumentFormat.OpenXml.Drawing.Charts.NumericValue();
            numericValue9.Text = "0.35299999999999998";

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

            // This series-level Smooth = false draws straight segments between points. It is
            // appended after the values, as the series schema requires.
            DocumentFormat.OpenXml.Drawing.Charts.Smooth smooth1 = new DocumentFormat.OpenXml.Drawing.Charts.Smooth() { Val = false };

            // The series children must appear in this schema order: index, order, name, marker,
            // categories, values, smooth. Moving any of them can make the part invalid.
            lineChartSeries1.Append(index1);
            lineChartSeries1.Append(order1);
            lineChartSeries1.Append(seriesText1);
            lineChartSeries1.Append(marker1);
            lineChartSeries1.Append(categoryAxisData1);
            lineChartSeries1.Append(values1);
            lineChartSeries1.Append(smooth1);

            // All label flags are false, so no data labels are drawn on the points.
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
            // The chart-level ShowMarker must be true for the per-series markers configured above
            // to be displayed.
            DocumentFormat.OpenXml.Drawing.Charts.ShowMarker showMarker1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowMarker() { Val = true };
            DocumentFormat.OpenXml.Drawing.Charts.Smooth smooth2 = new DocumentFormat.OpenXml.Drawing.Charts.Smooth() { Val = false };
            // These two ids link the line chart to its axes. The first must equal the category
            // axis's AxisId and the second the value axis's AxisId. Each axis's CrossingAxis must
            // name the other's id, so changing one value means changing all its matching copies.
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId1 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (UInt32Value)150549632U };
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId2 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (UInt32Value)150551168U };

            lineChart1.Append(grouping1);
            lineChart1.Append(varyColors1);
            lineChart1.Append(lineChartSeries1);
            lineChart1.Append(dataLabels1);
            lineChart1.Append(showMarker1);
            lineChart1.Append(smooth2);
            lineChart1.Append(axisId1);
            lineChart1.Append(axisId2);

            // The category axis carries the first id, 150549632, and names the value axis,
            // 150551168, as the axis it crosses.
            DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis categoryAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.CategoryAxis();
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId3 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (UInt32Value)150549632U };

            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling1 = new DocumentFormat.OpenXml.Drawing.Charts.Scaling();
            // MinMax orientation draws the categories from the first row at the left to the last
            // row at the right.
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation1 = new DocumentFormat.OpenXml.Drawing.Charts.Orientation() { Val = DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MinMax };

            scaling1.Append(orientation1);
            DocumentFormat.OpenXml.Drawing.Charts.Delete delete1 = new DocumentFormat.OpenXml.Drawing.Charts.Delete() { Val = false };
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.AxisPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Bottom };
            // SourceLinked = true tells the axis to take its number format from the source cells.
            // The format code given here matches the cache's code.
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat1 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat() { FormatCode = "[$-F400]h:mm:ss\\ AM/PM", SourceLinked = true };
            DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark majorTickMark1 = new DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.Outside };
            DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark minorTickMark1 = new DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.None };
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.NextTo };
            // The crossing axis id must match the value axis's AxisId below, or the two axes are
            // not linked.
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis() { Val = (UInt32Value)150551168U };
            // AutoZero makes the value axis cross this axis at zero, or at the minimum if zero is
            // out of range.
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses1 = new DocumentFormat.OpenXml.Drawing.Charts.Crosses() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero };
            DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled autoLabeled1 = new DocumentFormat.OpenXml.Drawing.Charts.AutoLabeled() { Val = true };
            DocumentFormat.OpenXml.Drawing.Charts.LabelAlignment labelAlignment1 = new DocumentFormat.OpenXml.Drawing.Charts.LabelAlignment() { Val = DocumentFormat.OpenXml.Drawing.Charts.LabelAlignmentValues.Center };
            // The label offset is given as a percentage, so 100 means the default distance.
            DocumentFormat.OpenXml.Drawing.Charts.LabelOffset labelOffset1 = new DocumentFormat.OpenXml.Drawing.Charts.LabelOffset() { Val = (UInt16Value)100U };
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

            // The value axis uses the second id and points back to the category axis through its
            // CrossingAxis.
            DocumentFormat.OpenXml.Drawing.Charts.ValueAxis valueAxis1 = new DocumentFormat.OpenXml.Drawing.Charts.ValueAxis();
            DocumentFormat.OpenXml.Drawing.Charts.AxisId axisId4 = new DocumentFormat.OpenXml.Drawing.Charts.AxisId() { Val = (UInt32Value)150551168U };

            DocumentFormat.OpenXml.Drawing.Charts.Scaling scaling2 = new DocumentFormat.OpenXml.Drawing.Charts.Scaling();
            DocumentFormat.OpenXml.Drawing.Charts.Orientation orientation2 = new DocumentFormat.OpenXml.Drawing.Charts.Orientation() { Val = DocumentFormat.OpenXml.Drawing.Charts.OrientationValues.MinMax };

            scaling2.Append(orientation2);
            DocumentFormat.OpenXml.Drawing.Charts.Delete delete2 = new DocumentFormat.OpenXml.Drawing.Charts.Delete() { Val = false };
            // The value axis sits on the left, with the category axis at the bottom.
            DocumentFormat.OpenXml.Drawing.Charts.AxisPosition axisPosition2 = new DocumentFormat.OpenXml.Drawing.Charts.AxisPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.AxisPositionValues.Left };
            // An empty MajorGridlines element turns on horizontal gridlines with default
            // formatting.
            DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines majorGridlines1 = new DocumentFormat.OpenXml.Drawing.Charts.MajorGridlines();
            // The General format is linked to the source cells in the same way as the category
            // axis format.
            DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat numberingFormat2 = new DocumentFormat.OpenXml.Drawing.Charts.NumberingFormat() { FormatCode = "General", SourceLinked = true };
            DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark majorTickMark2 = new DocumentFormat.OpenXml.Drawing.Charts.MajorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.Outside };
            DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark minorTickMark2 = new DocumentFormat.OpenXml.Drawing.Charts.MinorTickMark() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickMarkValues.None };
            DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition tickLabelPosition2 = new DocumentFormat.OpenXml.Drawing.Charts.TickLabelPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.TickLabelPositionValues.NextTo };
            // This must equal the category axis's AxisId, completing the two-way link between the
            // axes.
            DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis crossingAxis2 = new DocumentFormat.OpenXml.Drawing.Charts.CrossingAxis() { Val = (UInt32Value)150549632U };
            DocumentFormat.OpenXml.Drawing.Charts.Crosses crosses2 = new DocumentFormat.OpenXml.Drawing.Charts.Crosses() { Val = DocumentFormat.OpenXml.Drawing.Charts.CrossesValues.AutoZero };
            // Between places the data points between category tick marks rather than on them.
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

            // The plot area expects its layout first, then the chart-type element, then the axes.
            // The axes are appended after the line chart that refers to them.
            plotArea1.Append(layout2);
            plotArea1.Append(lineChart1);
            plotArea1.Append(categoryAxis1);
            plotArea1.Append(valueAxis1);

            // The legend is placed to the right. Overlay = false keeps it from being drawn on top
            // of the plot area.
            DocumentFormat.OpenXml.Drawing.Charts.Legend legend1 = new DocumentFormat.OpenXml.Drawing.Charts.Legend();
            DocumentFormat.OpenXml.Drawing.Charts.LegendPosition legendPosition1 = new DocumentFormat.OpenXml.Drawing.Charts.LegendPosition() { Val = DocumentFormat.OpenXml.Drawing.Charts.LegendPositionValues.Right };
            DocumentFormat.OpenXml.Drawing.Charts.Layout layout3 = new DocumentFormat.OpenXml.Drawing.Charts.Layout();
            DocumentFormat.OpenXml.Drawing.Charts.Overlay overlay2 = new DocumentFormat.OpenXml.Drawing.Charts.Overlay() { Val = false };

            legend1.Append(legendPosition1);
            legend1.Append(layout3);
            legend1.Append(overlay2);
            // With PlotVisibleOnly true, rows or columns hidden in the source sheet are left out
            // of the chart.
            DocumentFormat.OpenXml.Drawing.Charts.PlotVisibleOnly plotVisibleOnly1 = new DocumentFormat.OpenXml.Drawing.Charts.PlotVisibleOnly() { Val = true };
            // Gap makes empty cells in the ranges break the line instead of plotting as zero.
            DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAs displayBlanksAs1 = new DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAs() { Val = DocumentFormat.OpenXml.Drawing.Charts.DisplayBlanksAsValues.Gap };
            DocumentFormat.OpenXml.Drawing.Charts.ShowDataLabelsOverMaximum showDataLabelsOverMaximum1 = new DocumentFormat.OpenXml.Drawing.Charts.ShowDataLabelsOverMaximum() { Val = false };

            // The chart's children follow schema order: title, auto-title flag, plot area, legend,
            // then the display options.
            chart1.Append(title1);
            chart1.Append(autoTitleDeleted1);
            chart1.Append(plotArea1);
            chart1.Append(legend1);
            chart1.Append(plotVisibleOnly1);
            chart1.Append(displayBlanksAs1);
            chart1.Append(showDataLabelsOverMaximum1);

            // The print settings apply when the chart is printed on its own: an empty
            // header/footer, margins and portrait orientation.
            DocumentFormat.OpenXml.Drawing.Charts.PrintSettings printSettings1 = new DocumentFormat.OpenXml.Drawing.Charts.PrintSettings();
            DocumentFormat.OpenXml.Drawing.Charts.HeaderFooter headerFooter1 = new DocumentFormat.OpenXml.Drawing.Charts.HeaderFooter();
            // Chart page margins are given in inches: 0.6 for the sides, 0.7 for top and bottom,
            // and 0.3 for the header and footer bands.
            DocumentFormat.OpenXml.Drawing.Charts.PageMargins pageMargins1 = new DocumentFormat.OpenXml.Drawing.Charts.PageMargins() { Left = 0.6D, Right = 0.6D, Top = 0.7D, Bottom = 0.7D, Header = 0.3D, Footer = 0.3D };
            DocumentFormat.OpenXml.Drawing.Charts.PageSetup pageSetup1 = new DocumentFormat.OpenXml.Drawing.Charts.PageSetup() { Orientation = DocumentFormat.OpenXml.Drawing.Charts.PageSetupOrientationValues.Portrait };

            printSettings1.Append(headerFooter1);
            printSettings1.Append(pageMargins1);
            printSettings1.Append(pageSetup1);

            // The root's children are appended last, in the order the chart space schema requires:
            // date system, language, corner style, the style choice, the chart, then the print
            // settings.
            chartSpace1.Append(date19041);
            chartSpace1.Append(editingLanguage1);
            chartSpace1.Append(roundedCorners1);
            chartSpace1.Append(alternateContent1);
            chartSpace1.Append(chart1);
            chartSpace1.Append(printSettings1);

            // Assigning ChartSpace makes this tree the root element of the supplied part,
            // replacing any root it had. The tree is written out when the part's package is saved.
            chartPart1.ChartSpace = chartSpace1;
        }
    }
}
