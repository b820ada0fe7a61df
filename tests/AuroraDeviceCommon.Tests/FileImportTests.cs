/*
 * Checks the CSV and Excel helpers of ExcelManagementUnit on files written into a temporary folder
 * that belongs to one test instance. The CSV tests share one tab-separated UTF-8 file and read it
 * as text and as doubles, each with and without a header line. The Excel test writes short byte
 * headers under chosen extensions and checks that the file type comes from the content.
 */
using AuroraDeviceCommon.Utils;
using System;
using System.Data;
using System.IO;
using Xunit;

namespace AuroraDeviceCommon.Tests
{
    public class FileImportTests : IDisposable
    {
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public FileImportTests()
        {
            Directory.CreateDirectory(_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(_Folder, true);
        }

        private string WriteFile(string name, byte[] content)
        {
            string path = Path.Combine(_Folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// Three lines, tab separated and newline terminated: x and y, then 1.5 and abc, then -2
        /// and 3.
        /// </summary>
        private string WriteCsv() => WriteFile("data.csv", System.Text.Encoding.UTF8.GetBytes("x\ty\n1.5\tabc\n-2\t3\n"));

        [Fact]
        public void ImportFromCsvReadsTextWithAndWithoutHeader()
        {
            DataTable table = ExcelManagementUnit.ImportFromCsv(WriteCsv());
            Assert.Equal(new[] { "x", "y" }, new[] { table.Columns[0].ColumnName, table.Columns[1].ColumnName });
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(new object[] { "1.5", "abc" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "-2", "3" }, table.Rows[1].ItemArray);

            // With the header flag false, the first line stays a data row, giving three rows with
            // x and y first.
            table = ExcelManagementUnit.ImportFromCsv(WriteCsv(), false);
            Assert.Equal(3, table.Rows.Count);
            Assert.Equal(new object[] { "x", "y" }, table.Rows[0].ItemArray);
            // Writing the file again right after the imports succeeds only if they no longer hold
            // it open against writers.
            WriteCsv();
        }

        [Fact]
        public void ImportDataFromCsvReadsDoublesWithAndWithoutHeader()
        {
            DataTable table = ExcelManagementUnit.ImportDataFromCsv(WriteCsv());
            Assert.Equal(typeof(double), table.Columns["y"].DataType);
            // Cells are parsed as double, and abc, which does not parse, becomes DBNull instead of
            // failing the row.
            Assert.Equal(new object[] { 1.5, DBNull.Value }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { -2.0, 3.0 }, table.Rows[1].ItemArray);
            WriteCsv();

            string commaCsv = WriteFile("comma.csv", System.Text.Encoding.UTF8.GetBytes("1,2\n3,4\n"));
            // With the header off and a comma separator, 1,2 and 3,4 give two rows, the second
            // starting with 3.
            table = ExcelManagementUnit.ImportDataFromCsv(commaCsv, false, ',');
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal(3.0, Convert.ToDouble(table.Rows[1][0]));
            WriteFile("comma.csv", new byte[0]);
        }

        [Fact]
        public void ExcelFileTypeFromSignature()
        {
            string xls = WriteFile("old.xls", new byte[] { 208, 207, 17, 224, 161, 177, 26, 225 });
            string xlsx = WriteFile("new.xlsx", new byte[] { 80, 75, 3, 4, 20, 0, 6, 0 });
            string text = WriteFile("text.xls", System.Text.Encoding.ASCII.GetBytes("not excel"));

            // The result follows the first bytes, not the extension: 0 and 1 for the two Excel
            // headers, and -1 for text even though its name ends in .xls.
            Assert.Equal(0, ExcelManagementUnit.ExcelFileType(xls));
            Assert.Equal(1, ExcelManagementUnit.ExcelFileType(xlsx));
            Assert.Equal(-1, ExcelManagementUnit.ExcelFileType(text));

            // OpenExcelDB refuses a non-Excel file with a plain Exception whose message is the
            // path followed by a fixed Korean sentence.
            Exception ex = Assert.Throws<Exception>(() => ExcelManagementUnit.OpenExcelDB(text));
            Assert.Equal(text + "은 엑셀 파일형식이 아닙니다.", ex.Message);
        }
    }
}
