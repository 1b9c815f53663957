/*
 * Fills in the core properties of an Open XML package with a fixed author name and the current
 * local time. It also wraps the bytes of a Base64 string in a MemoryStream; invalid Base64 makes
 * Convert.FromBase64String throw.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office.Drawing;
using DocumentFormat.OpenXml.Office.CustomUI;
using DX = DocumentFormat.OpenXml.Office2013.Excel;

namespace BaseStationNet
{
    internal partial class GenerateSpreadsheet
    {
        // Properties of PackageProperties
        private void SetPackageProperties(OpenXmlPackage document) {
            document.PackageProperties.Creator = "SmartLoad";
            // Each of these timestamps reads DateTime.Now separately, so they may differ by a few
            // ticks, and they hold local time, not UTC.
            document.PackageProperties.Created = System.DateTime.Now;
            document.PackageProperties.Modified = System.DateTime.Now;
            document.PackageProperties.LastModifiedBy = "SmartLoad";
            document.PackageProperties.LastPrinted = System.DateTime.Now;
        }

        // Return a MemoryStream that contains the binary data of the Base64 string
        private System.IO.Stream GetBinaryDataStream(string base64String)
        {return new MemoryStream( System.Convert.FromBase64String(base64String));}
    }
}
