/*
 * Shows a read-only report of two archives that were compared elsewhere. The caller passes both
 * names, the three difference lists and the number of identical entries, and the constructor only
 * lays them out. Each difference becomes a row tagged and colored by its kind. Identical entries
 * appear only as a number in the bottom summary.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OneWaySync
{
    public class ArchiveCompareForm : Form
    {
        /// <summary>
        /// All three lists must be non-null, because each is both enumerated and counted. Rows
        /// appear in argument order with no sorting: only-in-1 first, then only-in-2, then changed.
        /// </summary>
        public ArchiveCompareForm(string name1, string name2,
            List<string> onlyIn1, List<string> onlyIn2,
            List<string> changed, int sameCount)
        {
            Text = "\u0421\u0440\u0430\u0432\u043D\u0435\u043D\u0438\u0435 \u0430\u0440\u0445\u0438\u0432\u043E\u0432"; Width = 720; Height = 560;
            MinimumSize = new Size(500, 400);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Font;
            Icon = OneWaySync.Properties.Resources.content_duplicate;

            Label lblHeader = new Label
            {
                Dock = DockStyle.Top,
                Height = 60,
                Padding = new Padding(15, 10, 15, 8),
                Text = "\u0410\u0440\u0445\u0438\u0432 1: " + name1 + "\n" + "\u0410\u0440\u0445\u0438\u0432 2: " + name2,
                Font = new Font("Segoe UI", 9.5f),
            };

            ListView lvResults = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
            };
            lvResults.Columns.Add("\u0421\u0442\u0430\u0442\u0443\u0441", 90);
            lvResults.Columns.Add("\u041F\u0443\u0442\u044C \u0432\u043D\u0443\u0442\u0440\u0438 \u0430\u0440\u0445\u0438\u0432\u0430", 500);
            ListViewHeaderStyler.Apply(lvResults);

            // Row color marks the kind: dark red for entries only in the first archive, dark green
            // for entries only in the second, and amber for changed ones. The entry path goes in
            // the second column.
            foreach (string f in onlyIn1)
            {
                var li = new ListViewItem("\u0422\u043E\u043B\u044C\u043A\u043E \u0432 1");
                li.SubItems.Add(f);
                li.ForeColor = Color.FromArgb(150, 0, 0);
                lvResults.Items.Add(li);
            }
            foreach (string f in onlyIn2)
            {
                var li = new ListViewItem("\u0422\u043E\u043B\u044C\u043A\u043E \u0432 2");
                li.SubItems.Add(f);
                li.ForeColor = Color.FromArgb(0, 100, 0);
                lvResults.Items.Add(li);
            }
            foreach (string f in changed)
            {
                var li = new ListViewItem("\u0418\u0437\u043C\u0435\u043D\u0451\u043D");
                li.SubItems.Add(f);
                li.ForeColor = Color.FromArgb(150, 100, 0);
                lvResults.Items.Add(li);
            }

            // The summary repeats the three list sizes plus sameCount, which has no rows of its
            // own.
            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 40, Padding = new Padding(15, 8, 15, 8) };
            Label lblCount = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "\u0422\u043E\u043B\u044C\u043A\u043E \u0432 1: " + onlyIn1.Count + " | \u0422\u043E\u043B\u044C\u043A\u043E \u0432 2: " + onlyIn2.Count + " | \u0418\u0437\u043C\u0435\u043D\u0435\u043D\u043E: " + changed.Count + " | \u041E\u0434\u0438\u043D\u0430\u043A\u043E\u0432\u043E: " + sameCount,
            };
            pnlBottom.Controls.Add(lblCount);

            // Add order matters for docking: later-added controls claim their edge first. The
            // header and the bottom panel therefore take their strips, and the Fill list view gets
            // the space that remains.
            Controls.Add(lvResults);
            Controls.Add(pnlBottom);
            Controls.Add(lblHeader);
        }
    }
}
