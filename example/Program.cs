/*
 * Small console run of ExcelNpoi that lists a workbook's sheets, prints one sheet's cells as
 * tab-separated rows, then saves those rows into a new workbook and prints what the save returns.
 */
using System;
using System.Collections.Generic;
using ExcelIntegration;

namespace ExcelIntegration.Example
{
    // 使い方: dotnet run --project example -- <workbook> <sheet>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <workbook> <sheet>");
                return 1;
            }

            ExcelNpoi excel = new ExcelNpoi();
            // Each line shows the sheet's zero-based position, a tab, then its name.
            foreach (KeyValuePair<string, int> sheet in excel.GetSheetNameList(args[0]))
            {
                Console.WriteLine(sheet.Value + "\t" + sheet.Key);
            }

            List<List<string>> rows = excel.GetAllCellValue(args[0], args[1]);
            foreach (List<string> row in rows)
            {
                Console.WriteLine(string.Join("\t", row));
            }

            // With false, the saved rows are stacked with no blank row between them.
            Console.WriteLine(excel.SaveAllCellDataVertical(rows, false));
            return 0;
        }
    }
}
