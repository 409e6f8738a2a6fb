/*
 * Scans a chosen folder for duplicate files and lets the user review, mark and move them aside.
 * The folder scan runs on a worker thread through DuplicateScanner, with an optional pass that
 * groups archive entries by name and size, and each resulting DuplicateGroup becomes a ListView
 * group whose rows keep their DuplicateFile in Tag. By default every file except one kept file per
 * group is checked, and a per-group SHA-256 check can redo that choice by content. Checked disk
 * files are moved into a dated _deleted_ folder beside them, archive entries can only be
 * extracted, and after a move the search runs again. The handlers share _groups, _cts and
 * _bulkUpdate, and btnSearch.Enabled also serves as the "not busy" flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using OneWaySync.Properties;

namespace OneWaySync
{
    public class DuplicateFinderForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.TextBox txtRoot;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Button btnSearch;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnDelete;
        private System.Windows.Forms.Button btnOpenFolder;
        private System.Windows.Forms.Button btnLoadRes;
        private System.Windows.Forms.CheckBox chkCrossFolder;
        private System.Windows.Forms.CheckBox chkSearchInArchives;
        private System.Windows.Forms.ProgressBar progress;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ListView listView;
        private System.Windows.Forms.Label lblEmpty;
        /// <summary>
        /// Replaced by each search and each hash check; the Cancel button cancels whichever source
        /// is current, and the hash check sets it back to null when it ends.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;
        /// <summary>
        /// Results of the last search; FindGroupFor maps a ListView row back to its group by
        /// looking for the row's Tag object in these lists.
        /// </summary>
        private System.Collections.Generic.List<DuplicateGroup> _groups = new System.Collections.Generic.List<DuplicateGroup>();
        /// <summary>
        /// Set as soon as a search starts on an existing folder, even if the scan then fails or is
        /// cancelled, so the trash cleanup can offer that folder.
        /// </summary>
        private string _searchRoot;
        /// <summary>
        /// True while code sets many checkboxes at once, so ListView_ItemChecked skips its per-item
        /// status update and the status is written once at the end.
        /// </summary>
        private bool _bulkUpdate;
        private System.Windows.Forms.ContextMenuStrip _contextMenu;
        /// <summary>
        /// Row under the last right-click, captured in ListView_MouseDown; the group commands in
        /// the context menu act on this row's group, not on the selection.
        /// </summary>
        private System.Windows.Forms.ListViewItem _contextItem;
        /// <summary>
        /// May be null; the window-state methods then do nothing.
        /// </summary>
        private readonly SyncConfig _config;
        private readonly string _configPath;
        private System.Windows.Forms.Button btnCleanupTrash;

        /// <summary>
        /// InitializeComponent runs before RestoreWindowState so that saved sizes and position
        /// replace the defaults set while building the form.
        /// </summary>
        public DuplicateFinderForm(string initialPath, SyncConfig config, string configPath = null)
        {
            _config = config;
            // With no path given, the config is saved to SyncConfig.DefaultPath.
            _configPath = configPath ?? SyncConfig.DefaultPath;
            InitializeComponent();
            this.Icon = Properties.Resources.content_duplicate;
            RestoreWindowState();
            // An empty or null initial path leaves the folder box blank.
            if (!string.IsNullOrEmpty(initialPath)) txtRoot.Text = initialPath;
        }

        /// <summary>
        /// Builds the form in code. The controls are added to this.Controls from bottom to top of
        /// the layout, because docking is applied starting from the last-added control: topPanel
        /// takes the top first, then optsPanel, progPanel, the bottom button bar, and the list
        /// fills the rest. Column indexes matter elsewhere: 7 is the resolution and 8 is the hash.
        /// Context menu indexes 0, 2, 3 and 5 are the commands, with separators at 1 and 4, and
        /// ListView_MouseDown enables the commands by these indexes.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Поиск дублей";
            this.Width = 1231;
            this.Height = 700;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.MinimumSize = new System.Drawing.Size(800, 500);
            this.Font = new System.Drawing.Font("Segoe UI", 9.5f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;

            // Панель выбора папки
            var topPanel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 36, Padding = new System.Windows.Forms.Padding(5, 2, 5, 6) };
            var lbl = new System.Windows.Forms.Label { Text = "Папка:", Dock = System.Windows.Forms.DockStyle.Left, Width = 55, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            btnBrowse = new System.Windows.Forms.Button { Text = "Обзор...", Dock = System.Windows.Forms.DockStyle.Right, Width = 100, Height = 28 };
            btnBrowse.Click += (s, e) =>
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog { Description = "Выберите папку для поиска дублей" })
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) txtRoot.Text = dlg.SelectedPath;
            };
            var mid = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(0, 2, 0, 0) };
            txtRoot = new System.Windows.Forms.TextBox { Dock = System.Windows.Forms.DockStyle.Fill };
            mid.Controls.Add(txtRoot);
            topPanel.Controls.Add(mid);
            topPanel.Controls.Add(btnBrowse);
            topPanel.Controls.Add(lbl);

            // Панель параметров поиска
            var optsPanel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 40, Padding = new System.Windows.Forms.Padding(0, 10, 0, 0) };
            chkCrossFolder = new System.Windows.Forms.CheckBox { Text = "Искать копии в разных папках (имя, размер)", Left = 5, Top = 2, Width = 300, Checked = false };
            chkSearchInArchives = new System.Windows.Forms.CheckBox { Text = "Учитывать архивы (без распаковки)", Left = 315, Top = 2, Width = 300, Checked = false };
            btnSearch = new System.Windows.Forms.Button { Text = "Поиск дублей", Left = 630, Top = 0, Width = 120, Height = 28 };
            btnCancel = new System.Windows.Forms.Button { Text = "Отмена", Left = 770, Top = 0, Width = 90, Height = 28, Enabled = false };
            btnSearch.Click += BtnSearch_Click;
            btnCancel.Click += (s, e) => { _cts?.Cancel(); };
            optsPanel.Controls.AddRange(new System.Windows.Forms.Control[] { chkCrossFolder, btnSearch, btnCancel });
            optsPanel.Controls.Add(chkSearchInArchives);

            // Прогресс
            var progPanel = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 28, Padding = new System.Windows.Forms.Padding(5, 0, 5, 5) };
            progress = new System.Windows.Forms.ProgressBar { Dock = System.Windows.Forms.DockStyle.Fill };
            lblStatus = new System.Windows.Forms.Label { Dock = System.Windows.Forms.DockStyle.Right, Width = 380, TextAlign = System.Drawing.ContentAlignment.MiddleRight, Font  = new System.Drawing.Font("Segoe UI", 12f, System.Drawing.FontStyle.Italic) };
            progPanel.Controls.Add(progress);
            progPanel.Controls.Add(lblStatus);

            // Кнопки действий
            var btnPanel = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 46, Padding = new System.Windows.Forms.Padding(10, 8, 10, 8), FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight, WrapContents = false };
            btnDelete = new System.Windows.Forms.Button { Text = "Удалить отмеченные", Width = 160, Height = 28, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0), Enabled = false };
            btnOpenFolder = new System.Windows.Forms.Button { Text = "Открыть папку", Width = 120, Height = 28, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0), Enabled = false };
            btnLoadRes = new System.Windows.Forms.Button { Text = "Узнать разрешения", Width = 160, Height = 28, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0), Enabled = false };
            var btnAll = new System.Windows.Forms.Button { Text = "Отметить все", Width = 110, Height = 28, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0) };
            var btnNone = new System.Windows.Forms.Button { Text = "Снять все", Width = 100, Height = 28, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0) };
            btnCleanupTrash = new System.Windows.Forms.Button { Text = "Очистка корзины...", Width = 160, Height = 28, Margin = new System.Windows.Forms.Padding(0, 0, 6, 0) };
            btnDelete.Click += BtnDelete_Click;
            btnOpenFolder.Click += BtnOpenFolder_Click;
            btnLoadRes.Click += BtnLoadResolutions_Click;
            btnAll.Click += (s, e) => SetAllChecked(true);
            btnNone.Click += (s, e) => SetAllChecked(false);
            btnCleanupTrash.Click += BtnCleanupTrash_Click;
            btnPanel.Controls.AddRange(new System.Windows.Forms.Control[] { btnDelete, btnOpenFolder, btnLoadRes, btnAll, btnNone, btnCleanupTrash });

            // ListView
            listView = new System.Windows.Forms.ListView
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                View = System.Windows.Forms.View.Details,
                FullRowSelect = true, GridLines = true, MultiSelect = true, ShowGroups = true, CheckBoxes = true
            };
            listView.Columns.Add("", 20, System.Windows.Forms.HorizontalAlignment.Center);
            listView.Columns.Add("Папка", 220);
            listView.Columns.Add("Имя файла", 220);
            listView.Columns.Add("Размер", 90, System.Windows.Forms.HorizontalAlignment.Right);
            listView.Columns.Add("Создан", 130);
            listView.Columns.Add("Изменён", 130);
            listView.Columns.Add("Тип", 50);
            listView.Columns.Add("Разрешение", 100);
            listView.Columns.Add("Хеш", 120);
            listView.SelectedIndexChanged += (s, e) => UpdateButtons();
            listView.ItemChecked += ListView_ItemChecked;

            _contextMenu = new System.Windows.Forms.ContextMenuStrip();
            _contextMenu.Items.Add("Проверить содержимое группы (SHA-256)", null, CtxCheckHash_Click);
            _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _contextMenu.Items.Add("Отметить все в группе", null, (s, e) => SetGroupChecked(true));
            _contextMenu.Items.Add("Снять все в группе", null, (s, e) => SetGroupChecked(false));
            _contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            _contextMenu.Items.Add("Открыть папку файла", null, BtnOpenFolder_Click);
            listView.ContextMenuStrip = _contextMenu;
            listView.MouseDown += ListView_MouseDown;

            ListViewHeaderStyler.Apply(listView);

            lblEmpty = new System.Windows.Forms.Label { Dock = System.Windows.Forms.DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter, ForeColor = System.Drawing.SystemColors.GrayText, Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Italic), Padding = new System.Windows.Forms.Padding(30), Visible = false, Text = "Дублей не найдено." };

            this.Controls.Add(lblEmpty);
            this.Controls.Add(listView);
            this.Controls.Add(btnPanel);
            this.Controls.Add(progPanel);
            this.Controls.Add(optsPanel);
            this.Controls.Add(topPanel);
            lblEmpty.BringToFront();

            FormClosing += (s, e) => SaveWindowState();
        }

        // -------------------------------------------------------
        // Поиск
        // -------------------------------------------------------

        private async void BtnSearch_Click(object sender, System.EventArgs e)
        {
            // The null-conditional operator handles a null Text; surrounding spaces are removed
            // before the existence check.
            string root = txtRoot.Text?.Trim();
            if (string.IsNullOrEmpty(root) || !System.IO.Directory.Exists(root))
            {
                System.Windows.Forms.MessageBox.Show("Папка не найдена.", "Ошибка", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Recorded before the scan so the trash cleanup can use it even when the scan is
            // cancelled or fails.
            _searchRoot = root;
            // The chained assignment disables all three controls; a disabled btnSearch is what
            // BtnDelete_Click and the context menu read as "work in progress".
            btnSearch.Enabled = btnBrowse.Enabled = chkCrossFolder.Enabled = false;
            btnCancel.Enabled = true;
            btnDelete.Enabled = false;
            btnOpenFolder.Enabled = false;
            btnLoadRes.Enabled = false;
            // Old rows and groups are cleared first so no row refers to a file from the previous
            // result while the scan runs.
            listView.Items.Clear(); listView.Groups.Clear();
            _groups.Clear();
            lblEmpty.Visible = false;
            // Marquee style, because the total number of files is not known in advance.
            progress.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            lblStatus.Text = "Сканирование...";
            _cts = new System.Threading.CancellationTokenSource();

            try
            {
                // The checkbox is read here on the UI thread, because the worker lambda below must
                // not touch controls.
                bool crossFolder = chkCrossFolder.Checked;
                var scanner = new DuplicateScanner();
                System.DateTime lastReport = System.DateTime.MinValue;
                int lastCount = 0;
                // A Progress<int> created on the UI thread posts its callback back to that thread,
                // so the lambda may set lblStatus. lastCount takes every value, but the label
                // changes at most once per 200 ms. With reports at 0, 50, 150 and 250 ms, the
                // first passes because lastReport starts at MinValue, the next two are dropped,
                // and the one at 250 ms is shown.
                var reporter = new System.Progress<int>(n =>
                {
                    lastCount = n;
                    if ((System.DateTime.Now - lastReport).TotalMilliseconds < 200) return;
                    lastReport = System.DateTime.Now;
                    lblStatus.Text = $"Найдено файлов: {n}";
                });
                // The same token goes to Task.Run and to Scan; a cancellation surfaces as
                // OperationCanceledException in the catch below.
                _groups = await System.Threading.Tasks.Task.Run(() => scanner.Scan(root, crossFolder, reporter, _cts.Token), _cts.Token);

                // Archive groups are added after the disk groups, so they are listed last.
                if (chkSearchInArchives.Checked)
                {
                    lblStatus.Text = "Сканирование архивов...";
                    var archiveGroups = await System.Threading.Tasks.Task.Run(() => ScanArchivesForDuplicates(root, _cts.Token), _cts.Token);
                    _groups.AddRange(archiveGroups);
                }

                await PopulateResultsAsync();

                // lastCount is the last value the reporter has received; Progress posts
                // asynchronously, so it can trail the scanner's final count.
                Logger.LogInfo($"Поиск дублей в \"{root}\": файлов просканировано={lastCount}, " +
                               $"групп={_groups.Count}, кросс-папочные={(crossFolder ? "да" : "нет")}");

                // With no groups, the list stays empty and the hint label explains what was
                // searched for.
                if (_groups.Count == 0)
                {
                    ShowEmptyHint(crossFolder);
                    lblStatus.Text = "Дублей не найдено.";
                    return;
                }

                lblEmpty.Visible = false;
                lblStatus.Text = $"Групп дублей: {_groups.Count}";
            }
            catch (System.OperationCanceledException)
            {
                lblStatus.Text = "Отменено.";
                Logger.LogInfo("Поиск дублей в \"" + root + "\" отменён пользователем.");
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Ошибка при поиске дублей", ex);
                System.Windows.Forms.MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success, cancel and error alike; UpdateButtons then enables the
                // action buttons from whatever is in the list.
                progress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
                btnSearch.Enabled = btnBrowse.Enabled = chkCrossFolder.Enabled = true;
                btnCancel.Enabled = false;
                UpdateButtons();
            }
        }

        private void ShowEmptyHint(bool crossFolderWasEnabled)
        {
            // The hint depends on the mode just used: cross-folder mode matches name, extension
            // and size, while the default mode looks only at numbered versions inside one folder.
            string hint = crossFolderWasEnabled
                ? "Дублей не найдено.\n\nУчитывались только файлы с одинаковым именем, расширением и размером.\nФайлы с одинаковым именем, но разным размером считаются версиями и не выводятся."
                : "Дублей не найдено.\n\nИскались только версии в одной папке (\" (1) \", \" (2) \" и т.п.).\nВключите «Искать копии в разных папках», чтобы искать полные копии одного файла,\nпопавшие в разные папки.";
            lblEmpty.Text = hint;
            lblEmpty.Visible = true;
            // Brought to the front so the label covers the empty list, which shares the same Fill
            // area.
            lblEmpty.BringToFront();
        }

        /// <summary>
        /// Rebuilds the list from _groups, one ListView group per DuplicateGroup. Rows are added in
        /// batches of 200, with a yield between batches so the window keeps painting during long
        /// loads. The checkbox defaults are chosen here.
        /// </summary>
        private async Task PopulateResultsAsync()
        {
            // Setting item.Checked below raises ItemChecked for each row; the flag makes that
            // handler skip its work until the end.
            _bulkUpdate = true;
            listView.BeginUpdate();
            try
            {
                listView.Items.Clear();
                listView.Groups.Clear();

                int itemCounter = 0;
                foreach (var g in _groups)
                {
                    string kindLabel;
                    switch (g.Kind)
                    {
                        case DuplicateKind.Versions: kindLabel = "версии"; break;
                        case DuplicateKind.LocalCopies: kindLabel = "локальные копии"; break;
                        case DuplicateKind.Copies: kindLabel = "копии"; break;
                        default: kindLabel = "?"; break;
                    }
                    // For example, a Versions group for "photo" + ".jpg" with 3 files gets the
                    // header "[версии] photo.jpg (3)".
                    var groupName = $"[{kindLabel}] {g.BaseName}{g.Extension} ({g.Files.Count})";
                    var lvg = new System.Windows.Forms.ListViewGroup(groupName) { HeaderAlignment = System.Windows.Forms.HorizontalAlignment.Left };
                    listView.Groups.Add(lvg);

                    // The kept file is the first one marked IsOriginal, otherwise the one with the
                    // earliest Created time. When no file is original, g.Files must not be empty,
                    // or First throws.
                    var keep = g.Files.FirstOrDefault(f => f.IsOriginal);
                    if (keep == null) keep = g.Files.OrderBy(f => f.Created).First();

                    foreach (var f in g.Files)
                    {
                        // The empty first column holds the checkbox. The subitems follow the
                        // column order, so the resolution lands at index 7 and the hash at index
                        // 8.
                        var item = new System.Windows.Forms.ListViewItem("");
                        item.SubItems.Add(f.Folder);
                        item.SubItems.Add(f.FileName);
                        item.SubItems.Add(FormatSize(f.Size));
                        item.SubItems.Add(f.Created.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(f.Modified.ToString("yyyy-MM-dd HH:mm"));
                        item.SubItems.Add(f.Type);
                        item.SubItems.Add(f.Resolution ?? "");
                        item.SubItems.Add(""); // Хеш — заполняется после SHA-проверки
                        // The DuplicateFile reference is how the other handlers find the file and
                        // its group again.
                        item.Tag = f;
                        item.Group = lvg;
                        // Every file except the kept one is checked, unless the group has files of
                        // different sizes; then nothing is checked. For example, in a same-size
                        // group of a.jpg (original), a (1).jpg and a (2).jpg, the last two start
                        // checked.
                        item.Checked = (f != keep && !g.HasDifferentSizes);
                        listView.Items.Add(item);
                        itemCounter++;
                        // Добавляем элементы пачками — ListView перерисовывается по ходу дела
                        if (itemCounter >= 200)
                        {
                            // EndUpdate lets the list paint the rows added so far. Task.Yield
                            // returns to the message loop and resumes on the UI thread, after
                            // which BeginUpdate starts the next batch.
                            listView.EndUpdate();
                            await System.Threading.Tasks.Task.Yield();
                            listView.BeginUpdate();
                            itemCounter = 0;
                        }
                    }
                }
            }
            finally
            {
                // Keeps BeginUpdate/EndUpdate balanced and clears the flag even if adding a row
                // throws.
                listView.EndUpdate();
                _bulkUpdate = false;
            }
            UpdateButtons();
        }

        // -------------------------------------------------------
        // Кнопки
        // -------------------------------------------------------

        private void UpdateButtons()
        {
            // Open folder needs a selected row, the resolution loader needs any row, and delete
            // needs at least one checked row.
            bool hasSel = listView.SelectedItems.Count > 0;
            btnOpenFolder.Enabled = hasSel;
            btnLoadRes.Enabled = listView.Items.Count > 0;
            btnDelete.Enabled = listView.CheckedItems.Count > 0;
        }

        private void ListView_ItemChecked(object sender, System.Windows.Forms.ItemCheckedEventArgs e)
        {
            // During batch changes the caller updates the status itself once at the end.
            if (_bulkUpdate) return;
            int checkedCount = listView.CheckedItems.Count;
            lblStatus.Text = $"Отмечено: {checkedCount}";
            btnDelete.Enabled = checkedCount > 0;
        }

        /// <summary>
        /// Checks or unchecks every row. The flag stops the status label from being rewritten once
        /// per row.
        /// </summary>
        private void SetAllChecked(bool value)
        {
            _bulkUpdate = true;
            try
            {
                listView.BeginUpdate();
                foreach (System.Windows.Forms.ListViewItem item in listView.Items)
                    item.Checked = value;
            }
            finally
            {
                listView.EndUpdate();
                _bulkUpdate = false;
            }
            // The count is written once after the loop, not once per changed row.
            lblStatus.Text = $"Отмечено: {listView.CheckedItems.Count}";
            btnDelete.Enabled = listView.CheckedItems.Count > 0;
        }

        /// <summary>
        /// Used by both the button and the context menu command; in both cases it acts on the first
        /// selected row.
        /// </summary>
        private void BtnOpenFolder_Click(object sender, System.EventArgs e)
        {
            var f = listView.SelectedItems.Count > 0 ? listView.SelectedItems[0].Tag as DuplicateFile : null;
            if (f == null) return;
            try
            {
                // Для файлов внутри архивов выделяем сам архив в проводнике
                if (IsVirtualArchivePath(f.FullPath))
                {
                    // Archive entries use a virtual path of the form "archive!inner". The text
                    // before the separator is the archive file, even when its folder has a '!'.
                    int sep = ArchiveSeparatorIndex(f.FullPath);
                    string archivePath = f.FullPath.Substring(0, sep);
                    // Explorer's /select switch opens the folder with the file highlighted; the
                    // quotes keep paths with spaces together.
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + archivePath + "\"");
                    return;
                }
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + f.FullPath + "\"");
            }
            catch (System.Exception ex) { Logger.LogError("Не удалось открыть проводник", ex); }
        }

        /// <summary>
        /// Reads image sizes one file at a time, each on a worker thread, so the column and the
        /// counter update after every file. The button stays disabled until the loop ends.
        /// </summary>
        private async void BtnLoadResolutions_Click(object sender, System.EventArgs e)
        {
            btnLoadRes.Enabled = false;
            // Only rows whose Type is one of the image extensions in IsImage are read.
            var items = listView.Items.Cast<System.Windows.Forms.ListViewItem>()
                .Where(i => { var fi = i.Tag as DuplicateFile; return fi != null && IsImage(fi.Type); })
                .ToList();

            if (items.Count == 0) { lblStatus.Text = "Изображений не найдено."; btnLoadRes.Enabled = true; return; }

            int done = 0;
            foreach (var item in items)
            {
                var f = (DuplicateFile)item.Tag;
                // A file that cannot be read as an image gives null, which shows as an empty cell.
                string res = await System.Threading.Tasks.Task.Run(() => TryGetResolution(f.FullPath));
                // Index 7 is the resolution column.
                item.SubItems[7].Text = res ?? "";
                done++;
                lblStatus.Text = $"Разрешения: {done}/{items.Count}";
            }
            lblStatus.Text = "Готово.";
            btnLoadRes.Enabled = true;
        }

        private static bool IsImage(string type)
        {
            // Matching is exact and case-sensitive, so "jpg" returns true and "JPG" returns false.
            switch (type) { case "jpg": case "jpeg": case "png": case "gif": case "bmp": case "tif": case "tiff": case "webp": return true; default: return false; }
        }

        private static string TryGetResolution(string path)
        {
            // Any exception gives null. Disposing the image releases the file that Image.FromFile
            // keeps open. A result looks like "1920×1080".
            try { using (var img = System.Drawing.Image.FromFile(path)) return $"{img.Width}×{img.Height}"; }
            catch { return null; }
        }

        /// <summary>
        /// Moves checked disk files into a _deleted_ folder beside each file, after a confirmation
        /// that warns about originals and skipped archive entries. If only archive entries are
        /// checked, it offers to extract them instead. After moving files, it reruns the search to
        /// refresh the list.
        /// </summary>
        private void BtnDelete_Click(object sender, System.EventArgs e)
        {
            // Search and hash checks both disable btnSearch; files must not move under either.
            if (!btnSearch.Enabled) return;
            // Rows without a DuplicateFile tag are ignored.
            var checkedFiles = listView.CheckedItems.Cast<System.Windows.Forms.ListViewItem>()
                .Select(i => i.Tag as DuplicateFile).Where(f => f != null).ToList();
            if (checkedFiles.Count == 0) return;

            // Разделяем на файлы на диске и записи внутри архивов
            var diskFiles = checkedFiles.Where(f => !IsVirtualArchivePath(f.FullPath)).ToList();
            var archiveEntries = checkedFiles.Where(f => IsVirtualArchivePath(f.FullPath)).ToList();

            // Если выбраны ТОЛЬКО записи из архивов — предлагаем извлечь их.
            if (diskFiles.Count == 0 && archiveEntries.Count > 0)
            {
                // Archive entries cannot be deleted; this branch only offers to extract them and
                // never moves anything.
                var answer = System.Windows.Forms.MessageBox.Show(
                    $"Среди отмеченных только записи внутри архивов — их нельзя удалить.\n\nИзвлечь {archiveEntries.Count} файл(ов) из архивов во временную папку?",
                    "Записи из архивов", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information);
                if (answer == System.Windows.Forms.DialogResult.Yes)
                {
                    ExtractArchiveEntries(archiveEntries);
                }
                return;
            }

            // Далее работаем только с файлами на диске.
            var originals = diskFiles.Where(f => f.IsOriginal).ToList();
            string skippedMsg = archiveEntries.Count > 0
                ? $"\n\nЗаписи внутри архивов ({archiveEntries.Count} шт.) будут пропущены — их удалить нельзя, только извлечь."
                : "";
            string originalWarning = originals.Count > 0
                ? $"\n\nВнимание: среди отмеченных {originals.Count} файл(ов) без номера — это, как правило, оригиналы."
                : "";
            var confirm = System.Windows.Forms.MessageBox.Show(
                $"Переместить в корзину {diskFiles.Count} отмеченных файл(ов)?{originalWarning}{skippedMsg}\n\nФайлы будут перемещены в папку _deleted_<дата> рядом с их текущим расположением.\nОкончательно удалить их можно вручную.",
                "Подтверждение", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning);
            if (confirm != System.Windows.Forms.DialogResult.Yes) return;

            int moved = 0, errors = 0;
            // Uses today's date in yyyy-MM-dd format, so all files moved on the same day from one
            // directory share a single folder.
            string removalFolder = "_deleted_" + System.DateTime.Now.ToString("yyyy-MM-dd");
            foreach (var f in diskFiles)
            {
                try
                {
                    string dir = Path.GetDirectoryName(f.FullPath);
                    string removalDir = Path.Combine(dir, removalFolder);
                    // CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(removalDir);
                    string fileName = Path.GetFileName(f.FullPath);
                    string dest = Path.Combine(removalDir, fileName);
                    int n = 1;
                    // Avoids overwriting an earlier move. If report.pdf is already there, the next
                    // tries are "report (1).pdf", then "report (2).pdf", and so on.
                    while (File.Exists(dest))
                    {
                        dest = Path.Combine(removalDir, Path.GetFileNameWithoutExtension(fileName) +
                                            " (" + n + ")" + Path.GetExtension(fileName));
                        n++;
                    }
                    // Any failure, such as a file already gone or locked, is logged and counted in
                    // errors, and the loop goes on with the next file.
                    File.Move(f.FullPath, dest);
                    moved++;
                    Logger.LogInfo($"Дубль в корзину: \"{f.FullPath}\" → \"{dest}\"");
                }
                catch (Exception ex) { errors++; Logger.LogError("Не удалось переместить: " + f.FullPath, ex); }
            }
            // Every archive entry in a mixed selection is counted as skipped.
            int skipped = archiveEntries.Count;
            Logger.LogInfo("Удаление дублей: перемещено=" + moved + ", ошибок=" + errors + ", пропущено архивных=" + skipped);
            string resultMsg = "Перемещено: " + moved + ". Ошибок: " + errors + ".";
            if (skipped > 0) resultMsg += $"\nПропущено записей из архивов: {skipped}.";
            System.Windows.Forms.MessageBox.Show(resultMsg, "Готово", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            // Reruns the search so the list matches the disk. BtnSearch_Click is async void, so
            // this call returns at its first await.
            BtnSearch_Click(sender, e);
        }

        private static bool IsVirtualArchivePath(string path)
            => !string.IsNullOrEmpty(path) && ArchiveSeparatorIndex(path) >= 0;

        /// <summary>
        /// The '!' after which the text before it is an archive file on disk, or -1. A disk file
        /// whose folder or name holds a '!' has no such separator.
        /// </summary>
        private static int ArchiveSeparatorIndex(string path)
        {
            // Tries each '!' from left to right and returns the first one whose prefix is an
            // existing file that ArchiveHelper.IsArchive accepts. For "C:\a!b\pics.zip!img\x.jpg",
            // the prefix "C:\a" fails, and "C:\a!b\pics.zip" matches if that archive exists. Each
            // candidate is checked on disk.
            for (int i = path.IndexOf('!'); i >= 0; i = path.IndexOf('!', i + 1))
                if (ArchiveHelper.IsArchive(path.Substring(0, i)) && File.Exists(path.Substring(0, i))) return i;
            return -1;
        }

        /// <summary>
        /// Asks for one target folder, then extracts every entry into it. Each failure is logged
        /// and counted, and a summary is shown at the end.
        /// </summary>
        private void ExtractArchiveEntries(System.Collections.Generic.List<DuplicateFile> entries)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = $"Куда извлечь {entries.Count} файл(ов) из архивов?";
                // The suggested folder is on the Desktop and is named with the current date and
                // time down to the minute.
                dlg.SelectedPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Извлечено_из_архивов_" + System.DateTime.Now.ToString("yyyy-MM-dd_HH-mm"));
                // Cancelling the folder dialog extracts nothing.
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;

                int extracted = 0, errors = 0;
                foreach (var f in entries)
                {
                    try
                    {
                        int sep = ArchiveSeparatorIndex(f.FullPath);
                        // Only the archive's own '!' splits the path, so an inner path that
                        // itself contains '!' stays whole after the separator.
                        if (sep < 0) { errors++; continue; }
                        string archivePath = f.FullPath.Substring(0, sep);
                        string innerPath = f.FullPath.Substring(sep + 1);
                        ArchiveHelper.ExtractEntry(archivePath, innerPath, dlg.SelectedPath, null);
                        extracted++;
                        Logger.LogInfo($"Извлечено из архива: \"{archivePath}!{innerPath}\" → \"{dlg.SelectedPath}\"");
                    }
                    catch (Exception ex) { errors++; Logger.LogError("Не удалось извлечь: " + f.FullPath, ex); }
                }
                System.Windows.Forms.MessageBox.Show($"Извлечено: {extracted}. Ошибок: {errors}.", "Готово", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Кнопка «Очистка корзины...».
        /// Собирает корневые папки, в которых может быть корзина _deleted_ (папки
        /// пар синхронизации, папки получения отслеживаемых файлов и текущий поиск)
        /// и открывает DeletedCleanupDialog.
        /// </summary>
        private void BtnCleanupTrash_Click(object sender, System.EventArgs e)
        {
            // Collects the folders where a _deleted_ trash may exist; with none found, the dialog
            // is not opened.
            var roots = GetCleanupRoots(_config, _searchRoot);
            if (roots.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Не найдено ни одной папки, где могла бы быть корзина _deleted_:\n\n• папки пар синхронизации ещё не заданы;\n• приёмные папки отслеживаемых файлов не заданы;\n• текущий поиск дублей ещё не выполнялся.",
                    "Очистка корзины", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            using (var dlg = new DeletedCleanupDialog(_config, roots, _configPath))
                dlg.ShowDialog(this);

            // The config is saved after the dialog closes; a save failure is only logged.
            try { _config.Save(_configPath); } catch (Exception ex) { Logger.LogError("Сохранение конфига после очистки корзины", ex); }
        }

        /// <summary>
        /// Gathers candidate trash roots: each sync pair's target subfolder, each tracked file's
        /// receive folder, and the last search root. Only folders that exist are returned, without
        /// duplicates.
        /// </summary>
        public static System.Collections.Generic.List<string> GetCleanupRoots(SyncConfig config, string searchRoot)
        {
            var roots = new System.Collections.Generic.List<string>();

            if (config?.Pairs != null)
            {
                foreach (var pair in config.Pairs)
                {
                    try
                    {
                        // Without a configured subfolder name, the source folder's own name is
                        // used: for source "D:\Photos" and target "E:\Backup", the root is
                        // "E:\Backup\Photos".
                        string subName = System.String.IsNullOrWhiteSpace(pair.SubfolderName)
                            ? new System.IO.DirectoryInfo(pair.SourcePath).Name
                            : pair.SubfolderName;
                        string sub = System.IO.Path.Combine(pair.TargetPath, subName);
                        if (System.IO.Directory.Exists(sub)) roots.Add(sub);
                    }
                    catch { }
                }
            }
            if (config?.TrackedFiles != null)
            {
                foreach (var tf in config.TrackedFiles)
                {
                    try
                    {
                        if (!System.String.IsNullOrEmpty(tf.ReceiveFolder) && System.IO.Directory.Exists(tf.ReceiveFolder))
                            roots.Add(tf.ReceiveFolder);
                    }
                    catch { }
                }
            }
            if (!System.String.IsNullOrEmpty(searchRoot) && System.IO.Directory.Exists(searchRoot))
                roots.Add(searchRoot);

            // Duplicates are removed ignoring case, and the first occurrence keeps its position.
            return roots.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the largest unit is reached. For
        /// example, 1536 gives "1.5 КБ", 5 gives "5 Б", and at most two decimals are shown, using
        /// the current culture's decimal separator.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] u = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double v = bytes; int i = 0;
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return string.Format("{0:0.##} {1}", v, u[i]);
        }

        /// <summary>
        /// On a right-click, records the row under the cursor (null over empty space) and enables
        /// the menu commands before the menu opens.
        /// </summary>
        private void ListView_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button != System.Windows.Forms.MouseButtons.Right) return;
            _contextItem = listView.GetItemAt(e.X, e.Y);
            var f = _contextItem?.Tag as DuplicateFile;
            bool hasItem = f != null;
            // Hash and group-check commands are disabled while a search or hash check is running.
            // Open-folder is not, because it changes nothing on disk.
            bool busy = !btnSearch.Enabled;
            bool inArchive = hasItem && IsVirtualArchivePath(f.FullPath);
            // Хеш-проверка недоступна для записей из архивов (нет пути на диске)
            _contextMenu.Items[0].Enabled = hasItem && !busy && !inArchive;
            _contextMenu.Items[2].Enabled = hasItem && !busy;
            _contextMenu.Items[3].Enabled = hasItem && !busy;
            _contextMenu.Items[5].Enabled = hasItem;
        }

        /// <summary>
        /// Searches every group with Contains for the row's DuplicateFile and returns the first
        /// group that has it, or null for a null row or a row without a tag.
        /// </summary>
        private DuplicateGroup FindGroupFor(System.Windows.Forms.ListViewItem item)
        {
            var f = item?.Tag as DuplicateFile;
            if (f == null) return null;
            return _groups.FirstOrDefault(gg => gg.Files.Contains(f));
        }

        /// <summary>
        /// Checks or unchecks only the rows of the right-clicked row's group, using the same batch
        /// pattern as SetAllChecked.
        /// </summary>
        private void SetGroupChecked(bool value)
        {
            var group = FindGroupFor(_contextItem);
            if (group == null) return;

            _bulkUpdate = true;
            try
            {
                listView.BeginUpdate();
                foreach (System.Windows.Forms.ListViewItem item in listView.Items)
                {
                    var fi = item.Tag as DuplicateFile;
                    if (fi != null && group.Files.Contains(fi))
                        item.Checked = value;
                }
            }
            finally
            {
                listView.EndUpdate();
                _bulkUpdate = false;
            }
            lblStatus.Text = $"Отмечено: {listView.CheckedItems.Count}";
            btnDelete.Enabled = listView.CheckedItems.Count > 0;
        }

        /// <summary>
        /// Hashes every file in the right-clicked group one after another, writes shortened hashes
        /// into column 8, then re-checks the group so that one file per distinct content is kept. A
        /// group is hashed at most once; cancelling leaves it unmarked so it can be run again.
        /// </summary>
        private async void CtxCheckHash_Click(object sender, EventArgs e)
        {
            var group = FindGroupFor(_contextItem);
            if (group == null) return;

            // Хеш-проверка только для файлов на диске (не внутри архивов)
            if (group.Files.Any(f => f != null && IsVirtualArchivePath(f.FullPath)))
            {
                MessageBox.Show(
                    "Хеш-проверка доступна только для файлов на диске.\n\nДля записей внутри архивов используется быстрое сравнение\nпо имени и размеру — оно уже выполнено при поиске дублей.",
                    "Хеш-проверка недоступна",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (group.HashChecked)
            {
                lblStatus.Text = "Хеш этой группы уже проверен.";
                return;
            }

            // Disabling btnSearch marks the form as busy, which blocks delete and the group
            // commands until the finally block.
            btnSearch.Enabled = btnBrowse.Enabled = btnDelete.Enabled = false;
            btnCancel.Enabled = true;
            progress.Style = ProgressBarStyle.Marquee;
            // The Cancel button now cancels this check through the new source.
            _cts = new System.Threading.CancellationTokenSource();

            var hashes = new Dictionary<DuplicateFile, string>();
            int total = group.Files.Count;
            int done = 0;

            try
            {
                foreach (var f in group.Files)
                {
                    // Cancellation is checked between files. ComputeSha256 itself does not take
                    // the token, so a file already being hashed is finished first.
                    _cts.Token.ThrowIfCancellationRequested();
                    lblStatus.Text = $"Хеш {done + 1}/{total}: {f.FileName}";
                    string h = null;
                    try
                    {
                        h = await System.Threading.Tasks.Task.Run(() => ComputeSha256(f.FullPath), _cts.Token);
                    }
                    catch (System.OperationCanceledException) { throw; }
                    catch (System.Exception ex)
                    {
                        Logger.LogError("Не удалось вычислить хеш: " + f.FullPath, ex);
                    }
                    // A file that fails to read is stored with a null hash, so it still gets a row
                    // entry and a decision below.
                    hashes[f] = h;
                    done++;
                }

                _bulkUpdate = true;
                try
                {
                    listView.BeginUpdate();
                    foreach (System.Windows.Forms.ListViewItem item in listView.Items)
                    {
                        var fi = item.Tag as DuplicateFile;
                        if (fi != null && hashes.TryGetValue(fi, out string hv))
                        {
                            // A failed file shows "(ошибка)"; otherwise the first 12 hex
                            // characters are shown.
                            item.SubItems[8].Text = hv == null ? "(ошибка)" : ShortHash(hv);
                        }
                    }
                }
                finally
                {
                    listView.EndUpdate();
                    _bulkUpdate = false;
                }

                // The checkboxes are recalculated only after every file has been hashed; a
                // cancelled run leaves the checks as they were.
                RecountCheckboxesByHash(group, hashes);

                group.HashChecked = true;

                // Counts failed files for the log line; success is the total minus this count.
                int nullCount = hashes.Values.Count(v => v == null);
                Logger.LogInfo($"Хеш-проверка группы \"{group.BaseName}{group.Extension}\": " +
                               $"файлов={total}, успешно={total - nullCount}");
                lblStatus.Text = $"Хеш проверен: {group.BaseName}{group.Extension}";
            }
            catch (System.OperationCanceledException)
            {
                lblStatus.Text = "Проверка хешей отменена.";
                Logger.LogInfo("Хеш-проверка группы \"" + group.BaseName + group.Extension + "\" отменена.");
            }
            catch (System.Exception ex)
            {
                Logger.LogError("Ошибка при проверке хешей", ex);
                MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                progress.Style = ProgressBarStyle.Continuous;
                btnSearch.Enabled = btnBrowse.Enabled = true;
                btnCancel.Enabled = false;
                // With the source cleared, a later Cancel click does nothing until the next search
                // or check.
                _cts = null;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Splits the group by hash and keeps one file in each subgroup: the original if there is
        /// one, otherwise the earliest created. Each failed file gets its own "ERR:" key, so it is
        /// always kept. For example, with A (original) and B sharing one hash and C having another,
        /// only B ends up checked.
        /// </summary>
        private void RecountCheckboxesByHash(DuplicateGroup group, Dictionary<DuplicateFile, string> hashes)
        {
            var byHash = group.Files.GroupBy(f => hashes.TryGetValue(f, out string h) && h != null
                                                  ? h : "ERR:" + f.FullPath);
            var keep = new HashSet<DuplicateFile>();
            foreach (var g in byHash)
            {
                var original = g.FirstOrDefault(f => f.IsOriginal);
                keep.Add(original ?? g.OrderBy(f => f.Created).First());
            }

            _bulkUpdate = true;
            try
            {
                listView.BeginUpdate();
                foreach (System.Windows.Forms.ListViewItem item in listView.Items)
                {
                    var fi = item.Tag as DuplicateFile;
                    if (fi != null && group.Files.Contains(fi))
                        item.Checked = !keep.Contains(fi);
                }
            }
            finally
            {
                listView.EndUpdate();
                _bulkUpdate = false;
            }
            lblStatus.Text = $"Отмечено: {listView.CheckedItems.Count}";
            btnDelete.Enabled = listView.CheckedItems.Count > 0;
        }

        private static string ComputeSha256(string path)
        {
            // FileShare.ReadWrite lets the file be opened even while another process has it open
            // for writing. The 64 KB buffer sets the size of the reads.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 65536))
            {
                byte[] hash = sha.ComputeHash(fs);
                // Returns 64 lowercase hex characters with no separators.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string ShortHash(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return "";
            // Hashes longer than 12 characters become their first 12 plus "…"; an empty or null
            // hash gives "".
            return hash.Length > 12 ? hash.Substring(0, 12) + "…" : hash;
        }

        /// <summary>
        /// Applies saved size, position and maximized state from the config; any exception is
        /// logged, and the form keeps the layout it had at that point.
        /// </summary>
        private void RestoreWindowState()
        {
            if (_config == null) return;
            try
            {
                // Values below 400 by 300 are ignored, which also covers values that were never
                // saved.
                if (_config.DupWindowWidth >= 400) this.Width = _config.DupWindowWidth;
                if (_config.DupWindowHeight >= 300) this.Height = _config.DupWindowHeight;
                // -1 in either coordinate means no position was saved; the form then stays
                // centered on its parent.
                if (_config.DupWindowLeft != -1 && _config.DupWindowTop != -1)
                {
                    var rect = new System.Drawing.Rectangle(_config.DupWindowLeft, _config.DupWindowTop, this.Width, this.Height);
                    foreach (var scr in System.Windows.Forms.Screen.AllScreens)
                    {
                        // The saved position is used only if the saved rectangle overlaps a
                        // screen's working area, so the window does not open off-screen after a
                        // monitor change.
                        if (scr.WorkingArea.IntersectsWith(rect))
                        {
                            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                            this.Location = new System.Drawing.Point(_config.DupWindowLeft, _config.DupWindowTop);
                            break;
                        }
                    }
                }
                // Maximizing is applied last, so the normal bounds set above become the size the
                // window returns to when restored.
                if (_config.DupWindowMaximized) this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось восстановить состояние окна «Поиск дублей»", ex);
            }
        }

        /// <summary>
        /// Copies the window geometry into the config when the form closes; writing the config to
        /// disk is left to its Save method.
        /// </summary>
        private void SaveWindowState()
        {
            if (_config == null) return;
            try
            {
                // A minimized window saves nothing, so the previous values stay.
                if (this.WindowState == System.Windows.Forms.FormWindowState.Normal)
                {
                    _config.DupWindowWidth  = this.Width;
                    _config.DupWindowHeight = this.Height;
                    _config.DupWindowLeft   = this.Left;
                    _config.DupWindowTop    = this.Top;
                    _config.DupWindowMaximized = false;
                }
                else if (this.WindowState == System.Windows.Forms.FormWindowState.Maximized)
                {
                    // RestoreBounds holds the normal size and position, so the window is restored
                    // to that size the next time it is un-maximized.
                    var rb = this.RestoreBounds;
                    _config.DupWindowWidth  = rb.Width;
                    _config.DupWindowHeight = rb.Height;
                    _config.DupWindowLeft   = rb.X;
                    _config.DupWindowTop    = rb.Y;
                    _config.DupWindowMaximized = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось сохранить состояние окна «Поиск дублей»", ex);
            }
        }

        // -------------------------------------------------------
        // Поиск дублей внутри архивов
        // -------------------------------------------------------

        private System.Collections.Generic.List<DuplicateGroup> ScanArchivesForDuplicates(
            string root, System.Threading.CancellationToken token)
        {
            // Собираем все записи из всех архивов
            var allEntries = new System.Collections.Generic.List<ArchiveEntryInfo>();
            // Archives are read one by one as the enumeration finds them, and cancellation is
            // checked before each one.
            foreach (var archivePath in EnumerateArchivesSafe(root))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    // An InvalidOperationException from an archive skips only that archive; other
                    // exceptions reach the search's general catch.
                    allEntries.AddRange(ArchiveHelper.ReadEntries(archivePath, null));
                }
                catch (System.InvalidOperationException) { }
            }

            // Группируем по (имя записи без регистра + размер)
            var groups = allEntries
                .Where(e => !string.IsNullOrEmpty(e.EntryName) && e.Size > 0)
                .GroupBy(e => (Name: e.EntryName.ToLowerInvariant(), e.Size))
                .Where(g => g.Count() > 1);

            // The groups are keyed by lowercase entry name and size, skipping unnamed and
            // zero-size entries, and only keys with two or more entries are kept. For example,
            // "IMG_01.JPG" of 2048 bytes in a.zip and "img_01.jpg" of 2048 bytes in b.zip form one
            // group.
            var dups = new System.Collections.Generic.List<DuplicateGroup>();
            foreach (var g in groups)
            {
                token.ThrowIfCancellationRequested();
                // The first entry of the group provides the displayed name; the extension is
                // lowercased.
                var first = g.First();
                var group = new DuplicateGroup
                {
                    BaseName = System.IO.Path.GetFileNameWithoutExtension(first.EntryName),
                    Extension = System.IO.Path.GetExtension(first.EntryName).ToLowerInvariant(),
                    Kind = DuplicateKind.Copies,
                    Files = new System.Collections.Generic.List<DuplicateFile>(),
                    HasDifferentSizes = false
                };
                // Entries are sorted by archive path for a stable display order. None of them is
                // an original (DuplicateNumber is set), so PopulateResultsAsync keeps the oldest.
                foreach (var e in g.OrderBy(x => x.ArchivePath))
                {
                    // FullPath holds the entry's virtual "archive!inner" path, which
                    // IsVirtualArchivePath recognizes. Both dates take the entry's LastModified,
                    // which is what the keep rule sorts by.
                    group.Files.Add(new DuplicateFile
                    {
                        FileName = e.EntryName,
                        Folder = "[архив] " + e.ArchivePath + " / " + e.EntryFolder,
                        FullPath = e.VirtualPath,
                        DuplicateNumber = 0,
                        Size = e.Size,
                        Created = e.LastModified,
                        Modified = e.LastModified,
                        Type = e.Extension
                    });
                }
                dups.Add(group);
            }

            // The entry count covers every readable entry, including those that were not grouped.
            Logger.LogInfo($"Поиск дублей внутри архивов в \"{root}\": записей={allEntries.Count}, групп={dups.Count}");
            return dups;
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that lazily yields archive files. Each
        /// directory's files are checked before its subfolders are queued, and a folder that cannot
        /// be listed is skipped without a message.
        /// </summary>
        private IEnumerable<string> EnumerateArchivesSafe(string root)
        {
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string dir = stack.Pop();
                string[] files = null, subs = null;
                // A failure to list files or subfolders leaves that array null, so the other
                // listing of the same folder is still used.
                try { files = Directory.GetFiles(dir); } catch { }
                try { subs = Directory.GetDirectories(dir); } catch { }
                if (files != null) foreach (var f in files) if (ArchiveHelper.IsArchive(f)) yield return f;
                if (subs != null) foreach (var s in subs) stack.Push(s);
            }
        }
    }
}
