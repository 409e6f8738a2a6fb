/*
 * Lets the user pick which detected service folders to exclude. Service folders fill a checked
 * list and start checked when recommended, while important folders are only listed for reading.
 * The caller reads ApplyExclusions and SelectedExclusions after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OneWaySync
{
    /// <summary>
    /// Диалог авто-обнаружения служебных папок.
    /// </summary>
    public class AutoExclusionDialog : Form
    {
        /// <summary>
        /// These stay false and empty unless Apply is clicked, so the cancel button or closing the
        /// window yields no exclusions.
        /// </summary>
        public bool ApplyExclusions { get; private set; }
        public List<string> SelectedExclusions { get; private set; }

        private CheckedListBox clbService;
        private ListView lvImportant;

        public AutoExclusionDialog(ProjectType projectType,
            List<ExclusionItem> serviceFolders,
            List<ExclusionItem> importantFolders)
        {
            ApplyExclusions = false;
            SelectedExclusions = new List<string>();
            InitializeComponent(projectType, serviceFolders, importantFolders);
        }

        private void InitializeComponent(ProjectType projectType,
            List<ExclusionItem> serviceFolders,
            List<ExclusionItem> importantFolders)
        {
            Text = "\u0410\u0432\u0442\u043E\u0438\u0441\u043A\u043B\u044E\u0447\u0435\u043D\u0438\u044F \u0434\u043B\u044F \u043F\u0440\u043E\u0435\u043A\u0442\u0430";
            Width = 720;
            Height = 660;
            MinimumSize = new Size(640, 520);
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Font;
            Icon = OneWaySync.Properties.Resources.content_duplicate;

            // === HEADER ===
            Label lbl = new Label
            {
                Dock = DockStyle.Top, Height = 36,
                Padding = new Padding(15, 12, 15, 0),
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Text = "\u041E\u0431\u043D\u0430\u0440\u0443\u0436\u0435\u043D " + ProjectDetector.GetDisplayName(projectType),
            };

            Label lblSub = new Label
            {
                Dock = DockStyle.Top, Height = 40,
                Padding = new Padding(15, 0, 15, 8),
                ForeColor = SystemColors.GrayText,
                Text = "\u041E\u0442\u043C\u0435\u0442\u044C\u0442\u0435 \u043F\u0430\u043F\u043A\u0438, \u043A\u043E\u0442\u043E\u0440\u044B\u0435 \u041D\u0415 \u043D\u0443\u0436\u043D\u043E \u043A\u043E\u043F\u0438\u0440\u043E\u0432\u0430\u0442\u044C \u043F\u0440\u0438 \u0441\u0438\u043D\u0445\u0440\u043E\u043D\u0438\u0437\u0430\u0446\u0438\u0438.\n" +
                       "\u041E\u043D\u0438 \u0431\u0443\u0434\u0443\u0442 \u0438\u0441\u043A\u043B\u044E\u0447\u0435\u043D\u044B \u0438\u0437 \u043F\u0430\u0440\u044B \u0438 \u0432\u043E\u0441\u0441\u0442\u0430\u043D\u043E\u0432\u044F\u0442\u0441\u044F \u0430\u0432\u0442\u043E\u043C\u0430\u0442\u0438\u0447\u0435\u0441\u043A\u0438 \u043F\u0440\u0438 \u0441\u0431\u043E\u0440\u043A\u0435.",
            };

            // === BUTTONS (bottom) ===
            FlowLayoutPanel btnPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(10, 8, 10, 8),
                FlowDirection = FlowDirection.RightToLeft, WrapContents = false,
            };

            Button btnApply = new Button
            {
                Text = "\u041F\u0440\u0438\u043C\u0435\u043D\u0438\u0442\u044C", Width = 130, Height = 30,
                Margin = new Padding(6, 0, 0, 0), DialogResult = System.Windows.Forms.DialogResult.OK,
            };
            btnApply.Click += BtnApply_Click;

            Button btnCancel = new Button
            {
                Text = "\u041F\u0440\u043E\u043F\u0443\u0441\u0442\u0438\u0442\u044C", Width = 130, Height = 30,
                Margin = new Padding(6, 0, 0, 0), DialogResult = System.Windows.Forms.DialogResult.Cancel,
            };

            Button btnClear = new Button
            {
                Text = "\u0421\u0431\u0440\u043E\u0441\u0438\u0442\u044C \u0432\u0441\u0451", Width = 130, Height = 30, Margin = new Padding(6, 0, 0, 0),
            };
            btnClear.Click += (s, e) => { for (int ii = 0; ii < clbService.Items.Count; ii++) clbService.SetItemChecked(ii, false); };

            Button btnSelectAll = new Button
            {
                Text = "\u041E\u0442\u043C\u0435\u0442\u0438\u0442\u044C \u0432\u0441\u0451", Width = 130, Height = 30, Margin = new Padding(6, 0, 0, 0),
            };
            btnSelectAll.Click += (s, e) => { for (int ii = 0; ii < clbService.Items.Count; ii++) clbService.SetItemChecked(ii, true); };

            btnPanel.Controls.Add(btnApply);
            btnPanel.Controls.Add(btnCancel);
            btnPanel.Controls.Add(btnClear);
            btnPanel.Controls.Add(btnSelectAll);

            // === MAIN ===
            Panel main = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 10) };

            GroupBox gbService = new GroupBox
            {
                Dock = DockStyle.Top, Height = 320, Padding = new Padding(10, 8, 10, 10),
                Text = "\u0421\u043B\u0443\u0436\u0435\u0431\u043D\u044B\u0435 \u043F\u0430\u043F\u043A\u0438 \u2014 \u043C\u043E\u0436\u043D\u043E \u0438\u0441\u043A\u043B\u044E\u0447\u0438\u0442\u044C (\u0432\u043E\u0441\u0441\u0442\u0430\u043D\u0430\u0432\u043B\u0438\u0432\u0430\u044E\u0442\u0441\u044F \u0430\u0432\u0442\u043E\u043C\u0430\u0442\u0438\u0447\u0435\u0441\u043A\u0438)",
            };
            clbService = new CheckedListBox
            {
                Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5f),
            };

            foreach (var item in serviceFolders)
            {
                int idx = clbService.Items.Add(item);
                clbService.SetItemChecked(idx, item.IsRecommended);
            }
            gbService.Controls.Add(clbService);

            GroupBox gbImportant = new GroupBox
            {
                Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 10),
                Text = "\u0412\u0430\u0436\u043D\u044B\u0435 \u043F\u0430\u043F\u043A\u0438 \u2014 \u0431\u0443\u0434\u0443\u0442 \u0441\u043A\u043E\u043F\u0438\u0440\u043E\u0432\u0430\u043D\u044B \u0432\u0441\u0435\u0433\u0434\u0430",
            };
            lvImportant = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = false,
                MultiSelect = false, GridLines = true, BorderStyle = BorderStyle.FixedSingle,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            lvImportant.Columns.Add("\u041F\u0430\u043F\u043A\u0430 / \u043C\u0430\u0441\u043A\u0430", 200);
            lvImportant.Columns.Add("\u041E\u043F\u0438\u0441\u0430\u043D\u0438\u0435", 460);

            foreach (var item in importantFolders)
            {
                var li = new ListViewItem(item.Name);
                li.SubItems.Add(item.Description);
                li.ForeColor = Color.FromArgb(0, 100, 0);
                lvImportant.Items.Add(li);
            }
            gbImportant.Controls.Add(lvImportant);

            main.Controls.Add(gbImportant);
            main.Controls.Add(gbService);

            Controls.Add(main);
            Controls.Add(btnPanel);
            Controls.Add(lblSub);
            Controls.Add(lbl);

            AcceptButton = btnApply;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// Runs before the button's OK result closes the dialog. It collects the Mask of every
        /// checked ExclusionItem in list order.
        /// </summary>
        private void BtnApply_Click(object sender, EventArgs e)
        {
            SelectedExclusions = new List<string>();
            for (int ii = 0; ii < clbService.Items.Count; ii++)
            {
                if (clbService.GetItemChecked(ii))
                {
                    var item = clbService.Items[ii] as ExclusionItem;
                    if (item != null) SelectedExclusions.Add(item.Mask);
                }
            }
            ApplyExclusions = true;
        }
    }
}
