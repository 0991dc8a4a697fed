/*
 * Renders a DataTable as a complete HTML page titled Hyper-V Status Report. The constructor fixes
 * the page head, and MakeHtmlTable prepends it to a table styled with inline CSS. The table has a
 * blue header row of column names, then data rows whose backgrounds alternate white and grey.
 */
using System.Data;
using System.Linq;

namespace SelviTo
{
    class HTML
    {
        private string _header;

        public HTML()
        {
            _header = @"
                        <!DOCTYPE html PUBLIC ""-//W3C//DTD XHTML 1.0 Strict//EN""  ""http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd"">
            			<html xmlns=""http://www.w3.org/1999/xhtml"">
                        <head><title>
                        Hyper-V Status Report
                        </title></head>
                        <body>
                        Hyper-V Status Report
                        <body>
                        ";
        }

        public string MakeHtmlTable(DataTable data)
        {
            var StyleTableTag =
                @"style = ""border-width: 1px;border-style: solid;border-color: black;border-collapse: collapse;""";

            //Table Header
            var StyleTableHeadTag =
                @"style=""border-width: 1px;padding: 3px;border-style: solid;border-color: black;background-color: #6495ED;""";

            //Table Rows
            var StyleTableRowTag = @"";

            // As in the CSV builder, slot 0 holds the header and slots 1..n hold the rows,
            // addressed by i - 1 with i starting at 2.
            var sb = new string[data.Rows.Count + 1];
            long i = 2;

            // Joining the names with closing and opening th tags produces one cell per column; for
            // 3 names, the string gets two separator joins plus the outer tags.
            sb[0] = @"<tr " + StyleTableHeadTag + "><th " + StyleTableRowTag + ">" +
                    string.Join("</th><th " + StyleTableHeadTag + ">", data.Columns.Cast<DataColumn>()
                                                                      .Select(a_Col => a_Col.ColumnName)
                                                                      .ToArray()) + "</th></tr>\n";

            foreach (DataRow row in data.Rows)
            {
                // Because i starts at 2, the first data row is even and gets white (#ffffff), the
                // second grey (#dddddd), and so on.
                if (i%2 == 0)
                {
                    StyleTableRowTag =
                        @"style=""border-width: 1px;padding: 3px;border-style: solid; background-color:#ffffff; """;
                }
                else
                {
                    StyleTableRowTag =
                        @"style=""border-width: 1px;padding: 3px;border-style: solid; background-color:#dddddd; """;
                }

                // The chosen style is repeated on every td in the row, since it is also the join
                // separator.
                sb[i - 1] = @"<tr><td " + StyleTableRowTag + ">" + string.Join("</td><td " + StyleTableRowTag + ">",
                                                                               row.ItemArray.Select(o => o.ToString())
                                                                                  .ToArray()) + "</td></tr>\n";
                i++;
            }

            // The rows are concatenated with no separator because each already ends in a newline.
            return _header +
                   @"</br><table " + StyleTableTag + ">" + string.Join("", sb) + "</table>" +
                   "\n</body></html>";
        }
    }
}
