/*
 * Exercises ExcelNpoi end to end with xUnit: each test builds a workbook in memory with NPOI,
 * writes it into a temporary folder, runs one reader or writer method and compares the resulting
 * grid of strings. Reader tests share the sparse sheet from WriteSample, writer tests reopen the
 * saved file through ReadBack, and Dispose removes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelIntegration;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ExcelIntegration.Tests
{
    public class ExcelNpoiTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the GUID gives each test its own folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ExcelNpoiTests-" + Guid.NewGuid());
        private readonly ExcelNpoi _excel = new ExcelNpoi();

        public ExcelNpoiTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Recursive, so the files the tests wrote are removed along with the folder.
            Directory.Delete(_dir, true);
        }

        private string Write(IWorkbook wb, string name)
        {
            string path = Path.Combine(_dir, name);
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                wb.Write(fs);
            }
            return path;
        }

        // Row 1: name, qty; row 3: a, b, c, d; row 5: only-A. Rows 2 and 4 are never created.
        private string WriteSample()
        {
            XSSFWorkbook wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet("Data");
            // Index i becomes sheet row i, and a null entry skips CreateRow, leaving the gaps that
            // the range tests rely on.
            string[][] rows = { new[] { "name", "qty" }, null, new[] { "a", "b", "c", "d" }, null, new[] { "only-A" } };
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] == null) continue;
                IRow row = sheet.CreateRow(i);
                for (int j = 0; j < rows[i].Length; j++)
                {
                    row.CreateCell(j).SetCellValue(rows[i][j]);
                }
            }
            return Write(wb, "sample.xlsx");
        }

        // Each row as its cells' texts by column position; a row that is not there is null.
        private static List<string[]> ReadBack(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // The save methods' output is expected under this sheet name.
                ISheet sheet = new XSSFWorkbook(fs).GetSheet("データ収集結果");
                List<string[]> rows = new List<string[]>();
                for (int i = 0; i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);
                    // LastCellNum is one past the last cell index, so the range covers every
                    // column up to the last cell, and absent cells read as empty text.
                    rows.Add(row == null ? null : Enumerable.Range(0, row.LastCellNum).Select(j => row.GetCell(j)?.StringCellValue ?? "").ToArray());
                }
                return rows;
            }
        }

        private static List<List<string>> Rows(params string[][] rows)
        {
            // Null rows stay null, so an expectation can mark a gap in the input.
            return rows.Select(r => r?.ToList()).ToList();
        }

        [Theory]
        [InlineData("xlsx")]
        [InlineData("xls")]
        public void GetSheetNameList_MapsNamesToPositionsIgnoringCase(string extension)
        {
            IWorkbook wb = extension == "xls" ? new HSSFWorkbook() : new XSSFWorkbook();
            wb.CreateSheet("First");
            wb.CreateSheet("Second");
            string path = Write(wb, "sheets." + extension);

            Dictionary<string, int> names = _excel.GetSheetNameList(path);

            Assert.Equal(new[] { "First", "Second" }, names.Keys);
            // A lookup in a different case still succeeds, so keys compare case-insensitively, and
            // the values are zero-based sheet positions.
            Assert.Equal(1, names["SECOND"]);
        }

        [Fact]
        public void GetAllCellValue_ReadsExistingRowsToTheirLastCell()
        {
            List<List<string>> data = _excel.GetAllCellValue(WriteSample(), "Data");

            // The uncreated rows are left out rather than returned as empty lists.
            Assert.Equal(Rows(new[] { "name", "qty" }, new[] { "a", "b", "c", "d" }, new[] { "only-A" }), data);
        }

        [Fact]
        public void GetRowRangeValue_ClampsTheEndAndGivesNothingPastTheLastRow()
        {
            string path = WriteSample();

            // An end of 1000 lies past the last row and is cut back; a range starting after the
            // last row gives an empty list.
            Assert.Equal(Rows(new[] { "a", "b", "c", "d" }, new[] { "only-A" }), _excel.GetRowRangeValue(path, "Data", 2, 1000));
            Assert.Empty(_excel.GetRowRangeValue(path, "Data", 6, 9));
        }

        [Fact]
        public void GetColRangeValue_ShortensRowsEndingInsideAndDropsRowsEndingBefore()
        {
            // Columns count from 1, so 2 to 3 is B and C: row 1 keeps only "qty", row 3 gives "b"
            // and "c", and "only-A", which ends in column A, is dropped.
            List<List<string>> data = _excel.GetColRangeValue(WriteSample(), "Data", 2, 3);

            Assert.Equal(Rows(new[] { "qty" }, new[] { "b", "c" }), data);
        }

        [Fact]
        public void GetSelectedCellValue_GivesOneRowWithEmptyTextForMissingCells()
        {
            // Addresses are trimmed; E1 lies past row 1's last cell and A2 sits on a missing row,
            // so each gives "" in the single result row, in the order requested.
            List<List<string>> data = _excel.GetSelectedCellValue(WriteSample(), "Data", new[] { " B1 ", "E1", "A2", "C3" });

            Assert.Equal(Rows(new[] { "qty", "", "", "c" }), data);
        }

        [Fact]
        public void CellText_FollowsTheTypeAndTheCachedFormulaResult()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The invariant culture keeps number and boolean text predictable, and the finally
            // block restores the caller's culture.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                XSSFWorkbook wb = new XSSFWorkbook();
                ICellStyle dateStyle = wb.CreateCellStyle();
                // Built-in format 14 is a date format, which makes a numeric cell read back as a
                // date.
                dateStyle.DataFormat = 14;
                IRow row = wb.CreateSheet("Types").CreateRow(0);
                row.CreateCell(0).SetCellValue(1.5);
                row.CreateCell(1).SetCellValue(new DateTime(2024, 3, 5, 14, 30, 0));
                row.GetCell(1).CellStyle = dateStyle;
                row.CreateCell(2).SetCellValue(true);
                row.CreateCell(3).SetCellErrorValue(FormulaError.NA.Code);
                // A styled cell with no value must still read as empty text.
                row.CreateCell(4).CellStyle = dateStyle;
                string[] formulas = { "1+2", "DATE(2024,3,5)", "\"x\"&\"y\"", "1=2", "1/0" };
                for (int i = 0; i < formulas.Length; i++)
                {
                    row.CreateCell(5 + i).SetCellFormula(formulas[i]);
                }
                row.GetCell(6).CellStyle = dateStyle;
                // Stores each formula's cached result in the file; the reader is expected to
                // return those results, not the formula text.
                XSSFFormulaEvaluator.EvaluateAllFormulaCells(wb);
                string path = Write(wb, "types.xlsx");

                List<List<string>> data = _excel.GetAllCellValue(path, "Types");

                // Dates come out as yyyy/MM/dd HH:mm:ss, errors as their numeric code, and a
                // date-styled formula result as a date.
                Assert.Equal(Rows(new[] { "1.5", "2024/03/05 14:30:00", "True", FormulaError.NA.Code.ToString(), "",
                    "3", "2024/03/05 00:00:00", "xy", "False", FormulaError.DIV0.Code.ToString() }), data);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SaveAllCellDataVertical_WritesRowsDownward(bool insertEmpty)
        {
            string path = _excel.SaveAllCellDataVertical(Rows(new[] { "a", "b" }, null, new[] { "c" }), insertEmpty);
            try
            {
                Assert.Equal(Path.GetTempPath(), Path.GetDirectoryName(path) + Path.DirectorySeparatorChar);
                Assert.EndsWith(".xlsx", path);
                // No file without the extension may be left beside the saved workbook.
                Assert.False(File.Exists(path.Substring(0, path.Length - ".xlsx".Length)));
                // With insertEmpty the null input row remains a missing row; without it the rows
                // close up.
                List<string[]> expected = insertEmpty
                    ? new List<string[]> { new[] { "a", "b" }, null, new[] { "c" } }
                    : new List<string[]> { new[] { "a", "b" }, new[] { "c" } };
                Assert.Equal(expected, ReadBack(path));
            }
            finally
            {
                _excel.DeleteFile(path);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SaveAllCellDataHorizon_PlacesSetsRightOfTheWidestRow(bool insertEmpty)
        {
            // The null splits the input into sets {abc, d} and {ef}; the second set starts right
            // of the first set's widest row, at column D, or at E when insertEmpty leaves a blank
            // column.
            string path = _excel.SaveAllCellDataHorizon(Rows(new[] { "a", "b", "c" }, new[] { "d" }, null, new[] { "e", "f" }), insertEmpty);
            try
            {
                Assert.False(File.Exists(path.Substring(0, path.Length - ".xlsx".Length)));
                string[] first = insertEmpty ? new[] { "a", "b", "c", "", "e", "f" } : new[] { "a", "b", "c", "e", "f" };
                Assert.Equal(new List<string[]> { first, new[] { "d" } }, ReadBack(path));
            }
            finally
            {
                _excel.DeleteFile(path);
            }
        }

        [Fact]
        public void DeleteFile_RemovesReadOnlyFilesAndIgnoresMissingOnes()
        {
            string path = Path.Combine(_dir, "readonly.txt");
            File.WriteAllText(path, "x");
            // The read-only flag must not block deletion, and the second call checks that a
            // missing path does not throw.
            File.SetAttributes(path, FileAttributes.ReadOnly);

            _excel.DeleteFile(path);
            _excel.DeleteFile(Path.Combine(_dir, "missing.txt"));

            Assert.False(File.Exists(path));
        }
    }
}
