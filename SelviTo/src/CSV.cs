/*
 * Turns a DataTable into CSV text. The first line holds the column names, and each data row
 * becomes one line. Every field passes through Quote, and the lines are joined with CRLF.
 */
using System.Data;
using System.Linq;

namespace SelviTo
{
    class CSV
    {
        public CSV()
        { }

        public string MakeCSVTable(DataTable data)
        {
            // Slot 0 holds the header and slots 1..n hold the rows; i starts at 2 so that i - 1
            // addresses them. For example, 3 rows give a 4-slot array filled at 1, 2 and 3.
            var sb = new string[data.Rows.Count + 1];
            long i = 2;

            sb[0] = string.Join(",", data.Columns.Cast<DataColumn>().
                                     Select(a_Col => Quote(a_Col.ColumnName)).
                                     ToArray());

            foreach (DataRow row in data.Rows)
            {
                sb[i - 1] = string.Join(",", row.ItemArray.Select(o => Quote(o.ToString())).ToArray());
                i++;
            }
            // No line break follows the last line, so an empty table yields just the header line.
            return string.Join("\r\n", sb);
        }

        /// <summary>
        /// Encloses a field holding a comma, quote or line break in quotes, doubling its quotes.
        /// </summary>
        private static string Quote(string field)
        {
            // For example, a"b becomes "a""b" and x,y becomes "x,y".
            if (field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
            {
                return field;
            }
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
