/*
 * Builds the drawing layer of a worksheet: one picture and three charts, each pinned to fixed cell
 * ranges. GenerateDrawingsPart1Content creates a WorksheetDrawing root and fills it with four
 * two-cell anchors. Each anchor holds a from marker, a to marker, one drawing object and a client
 * data element. The finished tree becomes the root of the drawings part passed in. The picture
 * reaches its image through relationship id rId1 and the charts reach their chart parts through
 * rId2, rId3 and rId4, so those ids must exist among that part's relationships. Every position and
 * size is a fixed literal.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Bibliography;
using DocumentFormat.OpenXml.Office2010.Drawing;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;

namespace BaseStationNet
{ 
    internal partial class GenerateSpreadsheet
    {

        // Generates content of drawingsPart1.
        private void GenerateDrawingsPart1Content(DocumentFormat.OpenXml.Packaging.DrawingsPart drawingsPart1)
        {
            // Root of the spreadsheet drawing part; the four anchors built below are appended to
            // it in order at the end, and that order is their document order in the part.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing worksheetDrawing = new DocumentFormat.OpenXml.Drawing.Spreadsheet.WorksheetDrawing();
            // Declaring the xdr and a prefixes on the root lets every descendant in those
            // namespaces be written with short prefixes rather than repeated namespace
            // declarations.
            worksheetDrawing.AddNamespaceDeclaration("xdr", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");
            worksheetDrawing.AddNamespaceDeclaration("a", "http://schemas.openxmlformats.org/drawingml/2006/main");

            // OneCell edit mode makes the picture move with the cells under its top-left corner
            // but keep its size when columns or rows are resized. The three chart anchors below
            // leave EditAs unset, so they take the schema default, which moves and resizes them
            // with their cells.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor twoCellAnchor = new DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor() { EditAs = DocumentFormat.OpenXml.Drawing.Spreadsheet.EditAsValues.OneCell };

            // Marker column and row ids are zero-based, so column 0 and row 0 place this corner in
            // cell A1.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker fromMarker1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            columnId1.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            // Offsets inside a cell are in EMUs, where 9525 EMU is one pixel at 96 DPI. So 95250
            // pushes the corner 10 pixels right of the column edge, and 76199 below is about 8
            // pixels down.
            columnOffset1.Text = "95250";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            rowId1.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset1.Text = "76199";

            // The marker children must be appended in the schema order column, column offset, row,
            // row offset; any other order gives a part that fails schema validation.
            fromMarker1.Append(columnId1);
            fromMarker1.Append(columnOffset1);
            fromMarker1.Append(rowId1);
            fromMarker1.Append(rowOffset1);

            // The to marker is the cell and offset where the bottom-right corner of the picture
            // falls.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker toMarker1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            // Column 4 and row 3 are zero-based, so the picture ends in cell E4, about 55 pixels
            // (526060 / 9525 ≈ 55.2) into the column and about 18 pixels (171449 / 9525 ≈ 18) into
            // the row.
            columnId2.Text = "4";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            columnOffset2.Text = "526060";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            rowId2.Text = "3";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset2.Text = "171449";

            toMarker1.Append(columnId2);
            toMarker1.Append(columnOffset2);
            toMarker1.Append(rowId2);
            toMarker1.Append(rowOffset2);

            // The picture's children follow the required order: non-visual properties, then the
            // blip fill, then the shape properties.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture picture1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.Picture();

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties nonVisualPictureProperties1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureProperties();
            // Drawing object ids must be unique within this drawing part; the picture takes 4 and
            // the charts take 5, 6 and 7. The names are display labels only.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties nonVisualDrawingProperties1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties() { Id = (UInt32Value)4U, Name = "Picture 3" };

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureDrawingProperties nonVisualPictureDrawingProperties1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualPictureDrawingProperties();
            // NoChangeAspect asks the editor to keep the image's width-to-height ratio when a user
            // resizes it.
            DocumentFormat.OpenXml.Drawing.PictureLocks pictureLocks1 = new DocumentFormat.OpenXml.Drawing.PictureLocks() { NoChangeAspect = true };

            nonVisualPictureDrawingProperties1.Append(pictureLocks1);

            nonVisualPictureProperties1.Append(nonVisualDrawingProperties1);
            nonVisualPictureProperties1.Append(nonVisualPictureDrawingProperties1);

            // The blip fill says which image fills the picture and how the image is fitted to the
            // picture's bounds.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.BlipFill blipFill1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.BlipFill();
            
            // Embed is a relationship id, not a file name. It must match an image relationship of
            // this drawings part, or the picture has no image data.
            DocumentFormat.OpenXml.Drawing.Blip blip1 = new DocumentFormat.OpenXml.Drawing.Blip() { Embed = "rId1" };
            // The r prefix is declared here because the Embed attribute lives in the relationships
            // namespace and is written with that prefix.
            blip1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            // The extension list wraps the Office 2010 element in an extension identified by its
            // Uri, so readers that do not know that extension can skip it.
            DocumentFormat.OpenXml.Drawing.BlipExtensionList blipExtensionList1 = new DocumentFormat.OpenXml.Drawing.BlipExtensionList();

            DocumentFormat.OpenXml.Drawing.BlipExtension blipExtension1 = new DocumentFormat.OpenXml.Drawing.BlipExtension() { Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}" };

            // The a14 prefix is declared on this element because it is the only one in the Office
            // 2010 drawing namespace.
            DocumentFormat.OpenXml.Office2010.Drawing.UseLocalDpi useLocalDpi1 = new DocumentFormat.OpenXml.Office2010.Drawing.UseLocalDpi() { Val = false };
            useLocalDpi1.AddNamespaceDeclaration("a14", "http://schemas.microsoft.com/office/drawing/2010/main");

            blipExtension1.Append(useLocalDpi1);

            blipExtensionList1.Append(blipExtension1);

            blip1.Append(blipExtensionList1);
            // Stretch with an empty fill rectangle scales the image to fill the whole picture
            // frame, with no inset on any side.
            DocumentFormat.OpenXml.Drawing.Stretch stretch1 = new DocumentFormat.OpenXml.Drawing.Stretch();
            DocumentFormat.OpenXml.Drawing.FillRectangle fillRectangle1 = new DocumentFormat.OpenXml.Drawing.FillRectangle();

            stretch1.Append(fillRectangle1);

            blipFill1.Append(blip1);
            blipFill1.Append(stretch1);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties shapeProperties1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ShapeProperties();

            DocumentFormat.OpenXml.Drawing.Transform2D transform2D1 = new DocumentFormat.OpenXml.Drawing.Transform2D();
            // This offset repeats the from marker's in-cell offsets (95250, 76199). In a
            // spreadsheet the anchor markers decide the real position, so the two should stay
            // consistent if either is changed.
            DocumentFormat.OpenXml.Drawing.Offset offset1 = new DocumentFormat.OpenXml.Drawing.Offset() { X = 95250L, Y = 76199L };
            // The size in EMUs works out to about 301 by 147 pixels (2869210 / 9525 ≈ 301.2,
            // 1400175 / 9525 = 147).
            DocumentFormat.OpenXml.Drawing.Extents extents1 = new DocumentFormat.OpenXml.Drawing.Extents() { Cx = 2869210L, Cy = 1400175L };

            transform2D1.Append(offset1);
            transform2D1.Append(extents1);

            // A rectangle preset with an empty adjust list gives the picture a plain rectangular
            // outline path.
            DocumentFormat.OpenXml.Drawing.PresetGeometry presetGeometry1 = new DocumentFormat.OpenXml.Drawing.PresetGeometry() { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle };
            DocumentFormat.OpenXml.Drawing.AdjustValueList adjustValueList1 = new DocumentFormat.OpenXml.Drawing.AdjustValueList();

            presetGeometry1.Append(adjustValueList1);

            // An outline with no fill draws no border around the picture.
            DocumentFormat.OpenXml.Drawing.Outline outline1 = new DocumentFormat.OpenXml.Drawing.Outline();
            DocumentFormat.OpenXml.Drawing.NoFill noFill1 = new DocumentFormat.OpenXml.Drawing.NoFill();

            outline1.Append(noFill1);

            shapeProperties1.Append(transform2D1);
            shapeProperties1.Append(presetGeometry1);
            shapeProperties1.Append(outline1);

            // Children are added after they are fully built, so each subtree is complete before it
            // is attached.
            picture1.Append(nonVisualPictureProperties1);
            picture1.Append(blipFill1);
            picture1.Append(shapeProperties1);
            // Each anchor must end with a client data element. Left empty, it takes the schema
            // defaults for locking with the sheet and printing with the sheet.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData clientData1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData();

            // The anchor children go in the required order: from, to, the drawing object, then
            // client data.
            twoCellAnchor.Append(fromMarker1);
            twoCellAnchor.Append(toMarker1);
            twoCellAnchor.Append(picture1);
            twoCellAnchor.Append(clientData1);

            // Second anchor, holding the first chart.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor twoCellAnchor2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor();

            DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker fromMarker2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            columnId3.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            // The chart begins at cell A6 (row id 5), 2 pixels (19049 EMU) right of the column
            // edge and 1 pixel (9525 EMU) below the row edge.
            columnOffset3.Text = "19049";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            rowId3.Text = "5";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset3.Text = "9525";

            fromMarker2.Append(columnId3);
            fromMarker2.Append(columnOffset3);
            fromMarker2.Append(rowId3);
            fromMarker2.Append(rowOffset3);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker toMarker2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            // Column 14 and row 28 put the chart's bottom-right corner in cell O29, 1 pixel into
            // the column and 19 pixels (180975 / 9525 = 19) into the row.
            columnId4.Text = "14";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            columnOffset4.Text = "9525";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            rowId4.Text = "28";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset4.Text = "180975";

            toMarker2.Append(columnId4);
            toMarker2.Append(columnOffset4);
            toMarker2.Append(rowId4);
            toMarker2.Append(rowOffset4);

            // A graphic frame hosts non-picture content such as a chart. Macro is set to an empty
            // string, so no macro is attached to the frame.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame graphicFrame1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame() { Macro = "" };

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties nonVisualGraphicFrameProperties1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties nonVisualDrawingProperties2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties() { Id = (UInt32Value)5U, Name = "Chart 4" };

            // The graphic frame locks element is added with no attributes, so none of its locks
            // are switched on.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties nonVisualGraphicFrameDrawingProperties1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties();
            DocumentFormat.OpenXml.Drawing.GraphicFrameLocks graphicFrameLocks1 = new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks();

            nonVisualGraphicFrameDrawingProperties1.Append(graphicFrameLocks1);

            nonVisualGraphicFrameProperties1.Append(nonVisualDrawingProperties2);
            nonVisualGraphicFrameProperties1.Append(nonVisualGraphicFrameDrawingProperties1);

            // The frame transform is all zeros; the anchor markers alone decide where the chart
            // sits and how large it is.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform transform1 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform();
            DocumentFormat.OpenXml.Drawing.Offset offset2 = new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L };
            DocumentFormat.OpenXml.Drawing.Extents extents2 = new DocumentFormat.OpenXml.Drawing.Extents() { Cx = 0L, Cy = 0L };

            transform1.Append(offset2);
            transform1.Append(extents2);

            DocumentFormat.OpenXml.Drawing.Graphic graphic1 = new DocumentFormat.OpenXml.Drawing.Graphic();

            // This Uri tells a reader that the graphic data payload is a chart reference rather
            // than some other kind of graphic.
            DocumentFormat.OpenXml.Drawing.GraphicData graphicData1 = new DocumentFormat.OpenXml.Drawing.GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };

            // rId2 must match a chart relationship of this drawings part; the chart itself lives
            // in that related part, not here.
            DocumentFormat.OpenXml.Drawing.Charts.ChartReference chartReference1 = new DocumentFormat.OpenXml.Drawing.Charts.ChartReference() { Id = "rId2" };
            // Both prefixes are declared on the chart reference because the element is in the
            // chart namespace and its Id attribute is in the relationships namespace.
            chartReference1.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartReference1.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            graphicData1.Append(chartReference1);

            graphic1.Append(graphicData1);

            // The frame's children go in the required order: non-visual properties, transform,
            // then graphic.
            graphicFrame1.Append(nonVisualGraphicFrameProperties1);
            graphicFrame1.Append(transform1);
            graphicFrame1.Append(graphic1);
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData clientData2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData();

            // As with the picture, this anchor's children are added in the order from, to, frame,
            // client data.
            twoCellAnchor2.Append(fromMarker2);
            twoCellAnchor2.Append(toMarker2);
            twoCellAnchor2.Append(graphicFrame1);
            twoCellAnchor2.Append(clientData2);

            // Third anchor, holding the second chart, built the same way as the second with new
            // positions, id and relationship.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor twoCellAnchor3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor();

            DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker fromMarker3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId5 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            columnId5.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset5 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            columnOffset5.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId5 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            // Row id 29 with zero offsets starts this chart at the top-left edge of cell A30.
            rowId5.Text = "29";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset5 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset5.Text = "0";

            fromMarker3.Append(columnId5);
            fromMarker3.Append(columnOffset5);
            fromMarker3.Append(rowId5);
            fromMarker3.Append(rowOffset5);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker toMarker3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId6 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            columnId6.Text = "14";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset6 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            columnOffset6.Text = "9525";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId6 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            // Row 44 ends this chart in row 45, 19 pixels down; column 14 with 9525 EMU matches
            // the first chart's right edge, so both are the same width.
            rowId6.Text = "44";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset6 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset6.Text = "180975";

            toMarker3.Append(columnId6);
            toMarker3.Append(columnOffset6);
            toMarker3.Append(rowId6);
            toMarker3.Append(rowOffset6);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame graphicFrame2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame() { Macro = "" };

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties nonVisualGraphicFrameProperties2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties nonVisualDrawingProperties3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties() { Id = (UInt32Value)6U, Name = "Chart 5" };

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties nonVisualGraphicFrameDrawingProperties2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties();
            DocumentFormat.OpenXml.Drawing.GraphicFrameLocks graphicFrameLocks2 = new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks();

            nonVisualGraphicFrameDrawingProperties2.Append(graphicFrameLocks2);

            nonVisualGraphicFrameProperties2.Append(nonVisualDrawingProperties3);
            nonVisualGraphicFrameProperties2.Append(nonVisualGraphicFrameDrawingProperties2);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform transform2 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform();
            DocumentFormat.OpenXml.Drawing.Offset offset3 = new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L };
            DocumentFormat.OpenXml.Drawing.Extents extents3 = new DocumentFormat.OpenXml.Drawing.Extents() { Cx = 0L, Cy = 0L };

            transform2.Append(offset3);
            transform2.Append(extents3);

            DocumentFormat.OpenXml.Drawing.Graphic graphic2 = new DocumentFormat.OpenXml.Drawing.Graphic();

            DocumentFormat.OpenXml.Drawing.GraphicData graphicData2 = new DocumentFormat.OpenXml.Drawing.GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };

            // rId3 must match a second chart relationship of this part, distinct from the one used
            // by the first chart.
            DocumentFormat.OpenXml.Drawing.Charts.ChartReference chartReference2 = new DocumentFormat.OpenXml.Drawing.Charts.ChartReference() { Id = "rId3" };
            chartReference2.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartReference2.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            graphicData2.Append(chartReference2);

            graphic2.Append(graphicData2);

            graphicFrame2.Append(nonVisualGraphicFrameProperties2);
            graphicFrame2.Append(transform2);
            graphicFrame2.Append(graphic2);
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData clientData3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData();

            twoCellAnchor3.Append(fromMarker3);
            twoCellAnchor3.Append(toMarker3);
            twoCellAnchor3.Append(graphicFrame2);
            twoCellAnchor3.Append(clientData3);

            // Fourth anchor, holding the third chart.
            DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor twoCellAnchor4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.TwoCellAnchor();

            DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker fromMarker4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.FromMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId7 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            columnId7.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset7 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            columnOffset7.Text = "0";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId7 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            rowId7.Text = "44";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset7 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            // This chart starts in row 45 (row id 44), 17 pixels (161925 / 9525 = 17) below the
            // row edge.
            rowOffset7.Text = "161925";

            fromMarker4.Append(columnId7);
            fromMarker4.Append(columnOffset7);
            fromMarker4.Append(rowId7);
            fromMarker4.Append(rowOffset7);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker toMarker4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ToMarker();
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId columnId8 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnId();
            columnId8.Text = "14";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset columnOffset8 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ColumnOffset();
            columnOffset8.Text = "9525";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId rowId8 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowId();
            // Row 61 puts the bottom edge in row 62, again 19 pixels into the row, with the same
            // right edge as the other charts.
            rowId8.Text = "61";
            DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset rowOffset8 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.RowOffset();
            rowOffset8.Text = "180975";

            toMarker4.Append(columnId8);
            toMarker4.Append(columnOffset8);
            toMarker4.Append(rowId8);
            toMarker4.Append(rowOffset8);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame graphicFrame3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.GraphicFrame() { Macro = "" };

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties nonVisualGraphicFrameProperties3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameProperties();
            // Id 7 keeps this frame's id distinct from the picture (4) and the other charts (5,
            // 6).
            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties nonVisualDrawingProperties4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties() { Id = (UInt32Value)7U, Name = "Chart 6" };

            DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties nonVisualGraphicFrameDrawingProperties3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualGraphicFrameDrawingProperties();
            DocumentFormat.OpenXml.Drawing.GraphicFrameLocks graphicFrameLocks3 = new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks();

            nonVisualGraphicFrameDrawingProperties3.Append(graphicFrameLocks3);

            nonVisualGraphicFrameProperties3.Append(nonVisualDrawingProperties4);
            nonVisualGraphicFrameProperties3.Append(nonVisualGraphicFrameDrawingProperties3);

            DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform transform3 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.Transform();
            DocumentFormat.OpenXml.Drawing.Offset offset4 = new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L };
            DocumentFormat.OpenXml.Drawing.Extents extents4 = new DocumentFormat.OpenXml.Drawing.Extents() { Cx = 0L, Cy = 0L };

            transform3.Append(offset4);
            transform3.Append(extents4);

            DocumentFormat.OpenXml.Drawing.Graphic graphic3 = new DocumentFormat.OpenXml.Drawing.Graphic();

            DocumentFormat.OpenXml.Drawing.GraphicData graphicData3 = new DocumentFormat.OpenXml.Drawing.GraphicData() { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" };

            // rId4 must match the third chart relationship of this part.
            DocumentFormat.OpenXml.Drawing.Charts.ChartReference chartReference3 = new DocumentFormat.OpenXml.Drawing.Charts.ChartReference() { Id = "rId4" };
            chartReference3.AddNamespaceDeclaration("c", "http://schemas.openxmlformats.org/drawingml/2006/chart");
            chartReference3.AddNamespaceDeclaration("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            graphicData3.Append(chartReference3);

            graphic3.Append(graphicData3);

            graphicFrame3.Append(nonVisualGraphicFrameProperties3);
            graphicFrame3.Append(transform3);
            graphicFrame3.Append(graphic3);
            DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData clientData4 = new DocumentFormat.OpenXml.Drawing.Spreadsheet.ClientData();

            twoCellAnchor4.Append(fromMarker4);
            twoCellAnchor4.Append(toMarker4);
            twoCellAnchor4.Append(graphicFrame3);
            twoCellAnchor4.Append(clientData4);

            // The anchors are appended in this order, so the picture comes first in the part
            // followed by the charts from top to bottom.
            worksheetDrawing.Append(twoCellAnchor);
            worksheetDrawing.Append(twoCellAnchor2);
            worksheetDrawing.Append(twoCellAnchor3);
            worksheetDrawing.Append(twoCellAnchor4);

            // Assigning the root replaces whatever root element the part held before; the XML
            // reaches the package when the part or package is saved.
            drawingsPart1.WorksheetDrawing = worksheetDrawing;
        }
    }
}
