using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace ExcelIntegration
{
    /// <summary>
    /// Base class holding the file-level helper that the workbook reader and writer share.
    /// </summary>
    public class ExcelNpoiBase 
    {
        public ExcelNpoiBase() { }

        /// <summary>
        /// Deletes the file even when it is marked read-only. If the path does not exist it returns
        /// without doing anything.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            if (!File.Exists(filePath)) return;

            FileInfo fi = new FileInfo(filePath);
            // FileInfo.Delete fails on a read-only file, so the attribute is reset to Normal
            // before deleting.
            if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                fi.Attributes = FileAttributes.Normal;
            }
            fi.Delete();
        }
    }
    /// <summary>
    /// Reads cell text from .xls or .xlsx workbooks and writes collected values into new temporary
    /// .xlsx files. Every reader loads the whole workbook from a shared-read stream, closes the
    /// stream, and then walks the sheet in memory.
    /// </summary>
    public class ExcelNpoi : ExcelNpoiBase
    {
        public ExcelNpoi() { }

        /// <summary>
        /// Maps each sheet name to its zero-based position in the workbook, for example { "Sheet1":
        /// 0, "Sheet2": 1 }.
        /// </summary>
        public Dictionary<string, int> GetSheetNameList(string filePath)
        {
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // WorkbookFactory picks the HSSF or XSSF format from the stream content. TextOnly
                // is enough here because only the sheet names are read.
                IWorkbook wb = WorkbookFactory.Create(fs, ImportOption.TextOnly);
                int sheetCount = wb.NumberOfSheets;

                // The map is case-insensitive, so "sheet1" finds "Sheet1". Two names that differ
                // only in case would make Add throw.
                Dictionary<string, int> sheetNameList = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < sheetCount; i++)
                {
                    var sheet = wb.GetSheetAt(i);
                    sheetNameList.Add(sheet.SheetName, i);
                }

                return sheetNameList;
            }
        }

        /// <summary>
        /// Returns every physical row of the sheet as a list of cell strings. Rows that do not
        /// exist are left out, so a list index is not the same as the sheet row index.
        /// </summary>
        public List<List<string>> GetAllCellValue(string filePath, string sheetName)
        {
            IWorkbook wb;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The workbook is fully loaded inside the using block, so the file handle is
                // released before the sheet is read.
                wb = WorkbookFactory.Create(fs, ImportOption.All);
            }

            ISheet sheet = wb.GetSheet(sheetName);
            List<List<string>> allSheetData = new List<List<string>>();
            // LastRowNum is the zero-based index of the last row, so the loop bound is inclusive.
            for (int i = 0; i <= sheet.LastRowNum; i++) // 空行以外を読む
            {
                List<string> rowData = new List<string>();
                IRow row = sheet.GetRow(i);
                if (row != null)
                {
                    // LastCellNum is one past the last cell index. Missing cells before it become
                    // "" so that each value stays at its column position.
                    for (int j = 0; j < row.LastCellNum; j++)
                    {
                        string cellData = string.Empty;
                        ICell cell = sheet.GetRow(i).GetCell(j);
                        if (cell != null)
                        {
                            cellData = _GetCellText(cell);
                        }
                        rowData.Add(cellData);
                    }
                    allSheetData.Add(rowData);
                }
            }
            return allSheetData;
        }

        /// <summary>
        /// 行の範囲指定で値を返す
        /// </summary>
        /// <returns>範囲内の行の値</returns>
        public List<List<string>> GetRowRangeValue(string filePath, string sheetName, int minRowNum, int maxRowNum)
        {
            // Row numbers are one-based and inclusive, and the range is clamped to the sheet.
            // Missing rows are skipped rather than returned as empty lists.
            IWorkbook wb;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                wb = WorkbookFactory.Create(fs, ImportOption.All);
            }

            ISheet sheet = wb.GetSheet(sheetName);
            List<List<string>> allSheetData = new List<List<string>>();

            // Converts to NPOI's zero-based row indices. For example, rows 1–5 become indices 0–4.
            minRowNum--;
            maxRowNum--;

            // Example: minRowNum 10 becomes index 9. With LastRowNum 4 this returns an empty list.
            if (sheet.LastRowNum < minRowNum) //最下行よりも開始行が大きかったらからの配列
            {
                return allSheetData;
            }
            else if (sheet.LastRowNum < maxRowNum)
            {
                // Example: a range of 1–5 on a sheet whose LastRowNum is 2 reads indices 0–2.
                maxRowNum = sheet.LastRowNum;
            }

            for (int i = minRowNum; i <= maxRowNum; i++) // 空行以外を読む
            {
                List<string> rowData = new List<string>();
                IRow row = sheet.GetRow(i);
                if (row != null)
                {
                    for (int j = 0; j < row.LastCellNum; j++)
                    {
                        string cellData = string.Empty;
                        ICell cell = sheet.GetRow(i).GetCell(j);
                        if (cell != null)
                        {
                            cellData = _GetCellText(cell);
                        }
                        rowData.Add(cellData);
                    }
                    allSheetData.Add(rowData);
                }
            }
            return allSheetData;
        }

        /// <summary>
        /// 列の範囲指定で値を返す
        /// </summary>
        /// <returns>範囲内の列の値</returns>
        public List<List<string>> GetColRangeValue(string filePath, string sheetName, int minColNum, int maxColNum)
        {
            // Column numbers are one-based and inclusive (A is 1). Each row is cut to that column
            // range, or to the row's own last cell if that comes first.
            IWorkbook wb;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                wb = WorkbookFactory.Create(fs, ImportOption.All);
            }

            ISheet sheet = wb.GetSheet(sheetName);
            List<List<string>> allSheetData = new List<List<string>>();

            // Converts to zero-based column indices. For example, columns 2–4 (B–D) become indices
            // 1–3.
            minColNum--;
            maxColNum--;

            for (int i = 0; i <= sheet.LastRowNum; i++) // 空行以外を読む
            {
                List<string> rowData = new List<string>();
                IRow row = sheet.GetRow(i);
                if (row != null)
                {
                    // The upper bound is worked out per row, because rows can have different
                    // lengths.
                    int lastColNum = maxColNum;
                    // Example: a range of B–D (indices 1–3). A row with LastCellNum 1 has only
                    // column A, so the row is left out of the result. A row with LastCellNum 3 is
                    // cut to indices 1–2.
                    if (row.LastCellNum <= minColNum) //最右列より開始値が大きかったら項目なし
                        continue;
                    else if (row.LastCellNum <= maxColNum) //最右項目よりも値指定が大きかったら最右項目を取得
                        lastColNum = row.LastCellNum - 1;

                    for (int j = minColNum; j <= lastColNum; j++)
                    {
                        string cellData = string.Empty;
                        ICell cell = sheet.GetRow(i).GetCell(j);
                        if (cell != null)
                        {
                            cellData = _GetCellText(cell);
                        }
                        rowData.Add(cellData);
                    }
                    allSheetData.Add(rowData);
                }
            }
            return allSheetData;
        }

        /// <summary>
        /// Reads cells given as A1-style references and returns one list holding a single row. That
        /// row has one value per reference, in the order of cellList.
        /// </summary>
        public List<List<string>> GetSelectedCellValue(string filePath, string sheetName, string[] cellList)
        {
            IWorkbook wb;
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                wb = WorkbookFactory.Create(fs, ImportOption.All);
            }
            ISheet sheet = wb.GetSheet(sheetName);
            List<List<string>> selectedData = new List<List<string>>();

            //行単位でデータを処理する仕様にするため1行分だけ一時メモリ領域にデータを持たせる
            List<string> tempRowData = new List<string>();

            //cellListを基準に繰り返し処理を開始
            foreach (string cellName in cellList)
            {
                string cellText = string.Empty;
                // CellReference parses a name such as "B3" into zero-based Row 2 and Col 1. Trim
                // allows spaces around the entry.
                CellReference currentCell = new CellReference(cellName.Trim());

                IRow row = sheet.GetRow(currentCell.Row);
                // A missing row still adds "", so that the output stays aligned with cellList.
                if (row == null)
                {
                    tempRowData.Add(cellText);
                    continue;
                }

                ICell cell = row.GetCell(currentCell.Col);
                if (cell == null)
                {
                    tempRowData.Add(cellText);
                    //空欄にも「""」で要素を作成しないと他の要素に位置がずれて行が正しく記録されないので「""」として格納
                    continue;
                }

                cellText = _GetCellText(cell);
                tempRowData.Add(cellText);
            }
            //最終的に処理した一行分を出力
            selectedData.Add(tempRowData);

            return selectedData;
        }

        /// <summary>
        /// Turns a cell into display text. Dates are formatted as "yyyy/MM/dd HH:mm:ss" and other
        /// numbers use double.ToString under the current culture. Types that are not handled give
        /// "".
        /// </summary>
        private string _GetCellText(ICell cell)
        {
            string cellValue = string.Empty;
            if (cell == null) 
                return cellValue;

            switch (cell.CellType)
            {
                case CellType.Unknown:
                    break;
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        // Excel stores dates as numbers. The cell's number format decides whether
                        // the value is shown as a date or as a plain number.
                        cellValue = cell.DateCellValue.Value.ToString("yyyy/MM/dd HH:mm:ss");
                    }
                    else
                    {
                        // Example: 3 gives "3" and 2.5 gives "2.5". The decimal separator follows
                        // the current culture.
                        cellValue = cell.NumericCellValue.ToString();
                    }
                    break;
                case CellType.String:
                    cellValue = cell.StringCellValue;
                    break;
                // Formulas are not evaluated here. The result cached in the file is used, and it
                // is read with the same rules as a plain cell.
                case CellType.Formula:
                    switch (cell.CachedFormulaResultType)
                    {
                        case CellType.Unknown:
                            break;
                        case CellType.Numeric:
                            if (DateUtil.IsCellDateFormatted(cell))
                            {
                                cellValue = cell.DateCellValue.Value.ToString("yyyy/MM/dd HH:mm:ss");
                            }
                            else
                            {
                                cellValue = cell.NumericCellValue.ToString();
                            }
                            break;
                        case CellType.String:
                            cellValue = cell.StringCellValue;
                            break;
                        case CellType.Formula:
                        case CellType.Blank:
                            break;
                        case CellType.Boolean:
                            cellValue = cell.BooleanCellValue.ToString();	// "True"または"False" が出力される
                            break;
                        case CellType.Error:
                            cellValue = cell.ErrorCellValue.ToString();	// 内部値が出力される ★
                            break;
                    }
                    break;
                case CellType.Blank:
                    cellValue = cell.ToString();
                    break;
                case CellType.Boolean:
                    cellValue = cell.BooleanCellValue.ToString();	// "True"または"False" が出力される
                    break;
                case CellType.Error:
                    cellValue = cell.ErrorCellValue.ToString();	// 内部値が出力される ★
                    break;
            }
            return cellValue;
        }

        /// <summary>
        /// Writes each list as one row of a new sheet, from top to bottom. A null entry acts as a
        /// group separator. The path of the saved temporary file is returned so that the caller can
        /// read it or remove it with DeleteFile.
        /// </summary>
        public string SaveAllCellDataVertical(List<List<string>> cellDataList, bool insertEmpty)
        {
            XSSFWorkbook wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet("データ収集結果");

            int rowNum = 0;
            for (int lineIndex = 0; lineIndex < cellDataList.Count; lineIndex++)
            {
                List<string> rowData = cellDataList[lineIndex];
                // Example: [[a,b], null, [c]] with insertEmpty puts a,b in row 0 and c in row 2.
                // Without insertEmpty, c goes in row 1.
                if (rowData == null) 
                {
                    if (insertEmpty) 
                        rowNum++;
                    continue;
                }

                // Every value is written as a string cell, so numbers and dates that were read
                // earlier stay as text.
                IRow row = sheet.CreateRow(rowNum);//行を作成
                for (int columnIndex = 0; columnIndex < rowData.Count; columnIndex++)
                {
                    ICell cell = row.CreateCell(columnIndex);
                    cell.SetCellValue(rowData[columnIndex]);
                }
                rowNum++;
            }
            // A GUID file name in the temp folder keeps repeated calls from overwriting each
            // other's output.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                wb.Write(fs);
            }
            return path;
        }

        /// <summary>
        /// Writes the lists as stacked rows. Each null entry starts a new block back at row 0,
        /// placed to the right of the widest row of the previous block.
        /// </summary>
        public string SaveAllCellDataHorizon(List<List<string>> cellDataList, bool insertEmpty)
        {
            XSSFWorkbook wb = new XSSFWorkbook();
            ISheet sheet = wb.CreateSheet("データ収集結果");

            int rowNum = 0;//横収集の際次セットの開始行
            int columnOffset = 0;//横収集の際次セットの開始列
            int rowColmnCount = 0;//横一列の最大要素数
            for (int lineIndex = 0; lineIndex < cellDataList.Count; lineIndex++)
            {
                List<string> rowData = cellDataList[lineIndex];
                // Example: [[a,b], [c], null, [d]] with insertEmpty puts a,b in row 0 and c in row
                // 1. The block is 2 wide, so the next offset is 2 + 1 = 3, and d lands in row 0,
                // column 3.
                if (rowData == null)//列を収集した結果の空白行なので改行する
                {
                    columnOffset += rowColmnCount;
                    if (insertEmpty)
                        columnOffset++;
                    rowColmnCount = 0;
                    rowNum = 0;
                    continue;
                }
                // Later blocks write into rows that earlier blocks created. Reusing the existing
                // row keeps the cells already written there.
                IRow row = sheet.GetRow(rowNum);
                if (row == null)
                    row = sheet.CreateRow(rowNum);//行を作成

                for (int columnIndex = 0; columnIndex < rowData.Count; columnIndex++)
                {
                    // Tracks the widest row in the current block. This width decides how far the
                    // next block shifts right.
                    if (rowColmnCount < rowData.Count)
                        rowColmnCount = rowData.Count;

                    row.CreateCell(columnIndex + columnOffset).SetCellValue(rowData[columnIndex]);
                }
                rowNum++;
            }
            // Saved the same way as the vertical layout: a new GUID-named .xlsx file in the temp
            // folder.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".xlsx");
            using (FileStream fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                wb.Write(fs);
            }
            return path;
        }
    }
}
