using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace LSManagementTool.Utilities
{
    public static class FormItemExport
    {
        /// <summary>
        /// The lines of a CSV of the list: the column header texts, then one line per item with
        /// its sub-item texts. quoteAll quotes every field; otherwise only fields that need it.
        /// </summary>
        public static List<string> FormattedDataForExport(ListView listView, bool quoteAll)
        {
            var lines = new List<string>();
            var headers = listView.Columns.Cast<ColumnHeader>().Select(c => c.Text);
            lines.Add(JoinFields(headers, quoteAll));
            foreach (ListViewItem item in listView.Items)
            {
                var fields = item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text);
                lines.Add(JoinFields(fields, quoteAll));
            }
            return lines;
        }

        private static string JoinFields(IEnumerable<string> fields, bool quoteAll)
        {
            return string.Join(",", fields.Select(f => quoteAll ? Quote(f) : CsvUtils.CsvDoubleQuotesIfNeed(f)));
        }

        private static string Quote(string field)
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
