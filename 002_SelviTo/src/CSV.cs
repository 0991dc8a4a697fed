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
            var sb = new string[data.Rows.Count + 1];
            long i = 2;

            sb[0] = string.Join(",", data.Columns.Cast<DataColumn>().
                                     Select(a_Col => a_Col.ColumnName).
                                     ToArray());

            foreach (DataRow row in data.Rows)
            {
                sb[i - 1] = string.Join(",", row.ItemArray.Select(o => o.ToString()).ToArray());
                i++;
            }
            return string.Join("\r\n", sb);
        }
    }
}
