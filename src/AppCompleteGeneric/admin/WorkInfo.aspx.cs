/*
 * Builds the admin work-info table. It adds a header row with a static image, then one row for
 * each LogUsage.Timings key in key order, pairing the name with an image that GetWorkImage.ashx
 * renders for that key.
 */
using AppCompleteGeneric.admin;
using AppCompleteGenericCommon;
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace AppCompleteGeneric.admin
{
    public partial class WorkInfo1 : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            this.Title = Common.GetAppTitle();
            DoHeader();
            // Rows follow key order, so the list keeps the same order between loads.
            foreach (var item in LogUsage.Timings.OrderBy(x => x.Key))
            {
                var row = new TableRow();
                var cell1 = new TableCell() { Text = item.Key };
                var cell2 = new TableCell();
                cell2.Controls.Add(new Image() { ImageUrl = "./GetWorkImage.ashx?id=" + item.Key });
                row.Cells.Add(cell1);
                row.Cells.Add(cell2);
                Table1.Rows.Add(row);
            }
        }

        /// <summary>
        /// The left cell is left empty so the header image lines up above the timeline column.
        /// </summary>
        private void DoHeader()
        {
            var row = new TableRow();
            var cell1 = new TableCell() { Text = "" };
            var cell2 = new TableCell();
            cell2.Controls.Add(new Image() { ImageUrl = "./WorkImageHeader.png" });
            row.Cells.Add(cell1);
            row.Cells.Add(cell2);
            Table1.Rows.Add(row);
        }
    }
}
