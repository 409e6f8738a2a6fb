/*
 * A Windows Forms dialog that searches a chosen folder or drive for files and folders by substring
 * or wildcard mask, and can also list matching entries inside archives. The search handler checks
 * the input, clears the shared result lists and folder sets, then runs FileSearcher.Search on a
 * worker task; its callback sorts each hit into the full or partial list and records its parent
 * folder. An optional second pass walks the tree again for archives. When both passes end,
 * PopulateResults fills the list and UpdateTreeHighlight colours the lazily loaded drive tree from
 * the folder sets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OneWaySync
{
    public class FileSearchForm : Form
    {
        private readonly FileSearcher _searcher = new FileSearcher();
        /// <summary>
        /// Filled by the search callback inside Task.Run and read on the UI thread only after the
        /// await returns.
        /// </summary>
        private readonly List<FileSearchResult> _fullMatches = new List<FileSearchResult>();
        private readonly List<FileSearchResult> _partialMatches = new List<FileSearchResult>();
        /// <summary>
        /// Parent folders of full matches, compared with tree node paths regardless of letter case;
        /// a null parent is stored as an empty string.
        /// </summary>
        private readonly HashSet<string> _fullMatchFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _partialMatchFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Записи в архивах из последнего поиска (null — архивы не просматривались).
        private List<ArchiveEntryInfo> _archiveMatches;

        private TextBox txtPath;
        private Button btnBrowse;
        private TextBox txtQuery;
        private CheckBox chkMatchCase;
        private CheckBox chkSearchFiles;
        private CheckBox chkSearchDirs;
        private CheckBox chkSearchArchives;
        private Button btnSearch;
        private Button btnCancel;
        private TreeView treeFolders;
        private ListView listResults;
        private Label lblStatus;
        private ProgressBar progress;
        private Button btnShowPartial;
        private Button btnOpenFolder;
        private Button btnClose;
        private SplitContainer split;
        /// <summary>
        /// Created for each search and set back to null when it ends; the cancel button and
        /// FormClosing cancel it through ?. so they do nothing when no search runs.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Toggled by the partial-results button and reset to false by every new search; it decides
        /// whether partial matches appear in the list and in the tree highlight.
        /// </summary>
        private bool _showPartial;
        /// <summary>
        /// Blocks a second search from Enter or the button, and stops LoadSubFolders from colouring
        /// nodes while the result sets are still being filled.
        /// </summary>
        private bool _isSearching;
        private int _matchesFound;
        /// <summary>
        /// Shared by both search passes to limit status updates to one per 200 ms; MinValue makes
        /// the first report go out at once.
        /// </summary>
        private DateTime _lastReport = DateTime.MinValue;

        public FileSearchForm()
        {
            // Must run before LoadDrives, which fills treeFolders created here.
            InitializeComponent();
            Icon = Properties.Resources.content_duplicate;
            LoadDrives();
        }

        /// <summary>
        /// Docked controls are laid out in reverse order of addition, so split (Fill) is added
        /// first and topPanel last to sit at the very top, with searchPanel and statusPanel under
        /// it and actionsPanel at the bottom.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "Поиск файлов и папок";
            Width = 1231;
            Height = 700;
            MinimumSize = new Size(800, 500);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5F);
            AutoScaleMode = AutoScaleMode.Font;

            var topPanel = new Panel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(5, 4, 5, 2) };
            var lblPath = new Label { Text = "Папка:", Dock = DockStyle.Left, Width = 55, TextAlign = ContentAlignment.MiddleLeft };
            btnBrowse = new Button { Text = "Обзор...", Dock = DockStyle.Right, Width = 100, Height = 28 };
            btnBrowse.Click += BtnBrowse_Click;
            var pathHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 2, 0, 0) };
            txtPath = new TextBox { Dock = DockStyle.Fill };
            pathHost.Controls.Add(txtPath);
            topPanel.Controls.Add(pathHost);
            topPanel.Controls.Add(btnBrowse);
            topPanel.Controls.Add(lblPath);

            var searchPanel = new Panel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(5, 2, 5, 2) };
            var lblQuery = new Label { Text = "Искать:", Left = 5, Top = 8, Width = 55, Height = 22 };
            txtQuery = new TextBox { Left = 60, Top = 6, Width = 400, Height = 24 };
            txtQuery.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter && !_isSearching) { BtnSearch_Click(s, e); e.SuppressKeyPress = true; }
            };
            btnSearch = new Button { Text = "Искать", Left = 470, Top = 5, Width = 100, Height = 28 };
            btnSearch.Click += BtnSearch_Click;
            btnCancel = new Button { Text = "Отмена", Left = 580, Top = 5, Width = 90, Height = 28, Enabled = false };
            btnCancel.Click += (s, e) => _cts?.Cancel();
            chkMatchCase = new CheckBox { Text = "Учитывать регистр", Left = 60, Top = 38, Width = 150, Height = 22 };
            chkSearchFiles = new CheckBox { Text = "Файлы", Left = 220, Top = 38, Width = 70, Height = 22, Checked = true };
            chkSearchDirs = new CheckBox { Text = "Папки", Left = 300, Top = 38, Width = 70, Height = 22, Checked = true };
            chkSearchArchives = new CheckBox { Text = "Искать внутри архивов", Left = 380, Top = 38, Width = 180, Height = 22, Checked = false };
            var lblMask = new Label { Text = "Маски: *.txt, отчёт*, file?.doc", Left = 570, Top = 40, Width = 400, Height = 20, ForeColor = SystemColors.GrayText, Font = new Font("Segoe UI", 10.5F, FontStyle.Italic) };
            searchPanel.Controls.Add(lblQuery);
            searchPanel.Controls.Add(txtQuery);
            searchPanel.Controls.Add(btnSearch);
            searchPanel.Controls.Add(btnCancel);
            searchPanel.Controls.Add(chkMatchCase);
            searchPanel.Controls.Add(chkSearchFiles);
            searchPanel.Controls.Add(chkSearchDirs);
            searchPanel.Controls.Add(chkSearchArchives);
            searchPanel.Controls.Add(lblMask);

            var statusPanel = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(5, 0, 5, 5) };
            progress = new ProgressBar { Dock = DockStyle.Fill };
            lblStatus = new Label { Dock = DockStyle.Right, Width = 400, TextAlign = ContentAlignment.MiddleRight };
            statusPanel.Controls.Add(progress);
            statusPanel.Controls.Add(lblStatus);

            var actionsPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 46,
                Padding = new Padding(10, 8, 10, 8),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            btnShowPartial = new Button { Text = "Показать частичные", Width = 160, Height = 28, Margin = new Padding(0, 0, 6, 0), Enabled = false };
            btnShowPartial.Click += BtnShowPartial_Click;
            btnOpenFolder = new Button { Text = "Открыть папку", Width = 120, Height = 28, Margin = new Padding(0, 0, 6, 0), Enabled = false };
            btnOpenFolder.Click += (s, e) => OpenSelected();
            btnClose = new Button { Text = "Закрыть", Width = 100, Height = 28, Margin = new Padding(0, 0, 6, 0) };
            btnClose.Click += (s, e) => Close();
            actionsPanel.Controls.AddRange(new Control[] { btnShowPartial, btnOpenFolder, btnClose });

            split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 320,
                FixedPanel = FixedPanel.Panel1
            };
            treeFolders = new TreeView
            {
                Dock = DockStyle.Fill,
                HideSelection = false,
                ShowLines = true,
                ShowRootLines = true
            };
            treeFolders.BeforeExpand += TreeFolders_BeforeExpand;
            treeFolders.NodeMouseDoubleClick += TreeFolders_NodeMouseDoubleClick;
            split.Panel1.Controls.Add(treeFolders);

            listResults = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false
            };
            listResults.Columns.Add("Имя", 250);
            listResults.Columns.Add("Папка", 400);
            listResults.Columns.Add("Размер", 90, HorizontalAlignment.Right);
            listResults.Columns.Add("Изменён", 130);
            listResults.Columns.Add("Тип", 90);
            listResults.SelectedIndexChanged += (s, e) => UpdateButtons();
            listResults.DoubleClick += (s, e) => OpenSelected();
            ListViewHeaderStyler.Apply(listResults);
            split.Panel2.Controls.Add(listResults);

            Controls.Add(split);
            Controls.Add(actionsPanel);
            Controls.Add(statusPanel);
            Controls.Add(searchPanel);
            Controls.Add(topPanel);

            FormClosing += (s, e) => _cts?.Cancel();
        }

        /// <summary>
        /// Adds one root node per ready drive; its Tag holds the root directory path used for
        /// searching and highlighting.
        /// </summary>
        private void LoadDrives()
        {
            treeFolders.BeginUpdate();
            treeFolders.Nodes.Clear();
            try
            {
                foreach (var drive in DriveInfo.GetDrives())
                {
                    if (!drive.IsReady) continue;
                    string label = drive.Name;
                    // VolumeLabel can throw for some drives; the bare drive name is then kept as
                    // the label.
                    try { if (!string.IsNullOrEmpty(drive.VolumeLabel)) label = drive.Name + " (" + drive.VolumeLabel + ")"; }
                    catch { }
                    var node = new TreeNode(label) { Tag = drive.RootDirectory.FullName };
                    // A dummy child makes the expand arrow appear; its subfolders are read only
                    // when the node is first expanded.
                    node.Nodes.Add("__placeholder__");
                    treeFolders.Nodes.Add(node);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось получить список дисков", ex);
            }
            treeFolders.EndUpdate();
        }

        private void TreeFolders_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            // Only a node still holding just the placeholder is loaded, so its subfolders are read
            // once and later expansions reuse them.
            if (node.Nodes.Count == 1 && node.Nodes[0].Text == "__placeholder__")
            {
                node.Nodes.Clear();
                LoadSubFolders(node);
            }
        }

        /// <summary>
        /// Lists the direct subfolders of the node's Tag path; access and I/O errors leave the node
        /// empty, and since the placeholder is already gone it is not read again.
        /// </summary>
        private void LoadSubFolders(TreeNode parent)
        {
            string parentPath = parent.Tag as string;
            if (string.IsNullOrEmpty(parentPath)) return;

            try
            {
                string[] dirs = Directory.GetDirectories(parentPath);
                foreach (string dir in dirs)
                {
                    var node = new TreeNode(Path.GetFileName(dir)) { Tag = dir };
                    node.Nodes.Add("__placeholder__");
                    // Newly loaded nodes take the highlight from the current result sets, so
                    // folders that were expanded after the search still show matches. While a
                    // search runs the worker is still filling those sets; the highlight then comes
                    // from UpdateTreeHighlight once it ends.
                    if (!_isSearching) ApplyNodeHighlight(node, dir);
                    parent.Nodes.Add(node);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (DirectoryNotFoundException) { }
            catch (IOException) { }
        }

        /// <summary>
        /// Full matches win over partial ones, and partial ones show only while _showPartial is
        /// set; any other node gets its colours reset, which clears a highlight left by an earlier
        /// search.
        /// </summary>
        private void ApplyNodeHighlight(TreeNode node, string path)
        {
            if (_fullMatchFolders.Contains(path))
            {
                node.BackColor = Color.FromArgb(200, 240, 200);
                node.ForeColor = Color.FromArgb(0, 100, 0);
            }
            else if (_showPartial && _partialMatchFolders.Contains(path))
            {
                node.BackColor = Color.FromArgb(200, 220, 250);
                node.ForeColor = Color.FromArgb(0, 50, 150);
            }
            else
            {
                node.BackColor = Color.Empty;
                node.ForeColor = Color.Empty;
            }
        }

        /// <summary>
        /// Double-clicking a folder puts its path in the search box without starting a search.
        /// </summary>
        private void TreeFolders_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node != null && e.Node.Tag is string path)
                txtPath.Text = path;
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Выберите папку или диск для поиска";
                if (dlg.ShowDialog() == DialogResult.OK)
                    txtPath.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Checks come in order: existing folder, non-empty query, confirmation for a whole drive,
        /// at least one of files or folders; any failure returns before state is touched.
        /// </summary>
        private async void BtnSearch_Click(object sender, EventArgs e)
        {
            if (_isSearching) return;

            string root = txtPath.Text?.Trim();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                MessageBox.Show("Укажите существующую папку или диск.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string query = txtQuery.Text?.Trim();
            if (string.IsNullOrEmpty(query))
            {
                MessageBox.Show("Введите имя файла, папки или маску.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // IsDriveRoot catches plain roots such as "D:\", whose full scan can take long, so the
            // user is asked first.
            bool isDriveRoot = IsDriveRoot(root);
            if (isDriveRoot && MessageBox.Show(
                    "Выбран диск целиком: " + root + "\n\n" +
                    "Поиск по всему диску может занять несколько минут — всё зависит от количества файлов.\n\n" +
                    "Продолжить?",
                    "Поиск по диску",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            if (!chkSearchFiles.Checked && !chkSearchDirs.Checked)
            {
                MessageBox.Show("Выберите хотя бы один тип: файлы или папки.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Earlier results, folder sets and archive matches are cleared so the new run starts
            // empty and the tree loses its old colours.
            _fullMatches.Clear();
            _partialMatches.Clear();
            _fullMatchFolders.Clear();
            _partialMatchFolders.Clear();
            _archiveMatches = null;
            _showPartial = false;
            _isSearching = true;
            _matchesFound = 0;
            _lastReport = DateTime.MinValue;

            btnSearch.Enabled = false;
            btnBrowse.Enabled = false;
            btnCancel.Enabled = true;
            btnShowPartial.Enabled = false;
            btnShowPartial.Text = "Показать частичные";
            listResults.Items.Clear();
            ResetTreeHighlight();
            progress.Style = ProgressBarStyle.Marquee;
            lblStatus.Text = "Поиск...";

            _cts = new CancellationTokenSource();
            // Checkbox states are copied into locals so the worker task reads plain values instead
            // of controls.
            bool matchCase = chkMatchCase.Checked;
            bool searchFiles = chkSearchFiles.Checked;
            bool searchDirs = chkSearchDirs.Checked;

            // Created on the UI thread, so Report calls from the worker run the label update back
            // on the UI thread.
            var reporter = new Progress<string>(msg => lblStatus.Text = msg);

            try
            {
                await Task.Run(() =>
                {
                    _searcher.Search(root, query, matchCase, searchFiles, searchDirs,
                        result =>
                        {
                            // Each hit lands in the full or partial list, and its parent folder in
                            // the matching set used for tree highlighting.
                            if (result.Match == SearchMatchType.Full)
                            {
                                _fullMatches.Add(result);
                                _fullMatchFolders.Add(result.ParentFolder ?? "");
                            }
                            else
                            {
                                _partialMatches.Add(result);
                                _partialMatchFolders.Add(result.ParentFolder ?? "");
                            }
                            _matchesFound++;

                            // Throttles status text: a hit reports only if more than 200 ms passed
                            // since the last report, so a burst of thousands of hits gives a few
                            // updates.
                            if ((DateTime.Now - _lastReport).TotalMilliseconds > 200)
                            {
                                _lastReport = DateTime.Now;
                                ((IProgress<string>)reporter).Report("Найдено: " + _matchesFound);
                            }
                        }, _cts.Token);
                }, _cts.Token);

                // Фаза 2 (опционально): обход архивов.
                bool includeArchives = chkSearchArchives.Checked;
                // searchFiles only makes SearchInsideArchives skip entries with an empty name;
                // directory entries are not filtered apart from that.
                if (includeArchives && (searchFiles || searchDirs))
                {
                    // The archives checkbox is read after the first pass finishes, so its state at
                    // that moment decides whether archives are scanned.
                    lblStatus.Text = "Сканирование архивов...";
                    _archiveMatches = await Task.Run(() => SearchInsideArchives(root, query, matchCase, searchFiles, reporter, _cts.Token), _cts.Token);
                }

                // Results are shown only after both passes; a cancellation jumps to the catch
                // block, so nothing from that run is listed.
                PopulateResults();
                UpdateTreeHighlight();
                UpdateButtons();

                // The archive part of the status text appears whenever the archive pass ran, even
                // with zero hits.
                int archiveCount = _archiveMatches?.Count ?? 0;
                if (_fullMatches.Count + _partialMatches.Count + archiveCount == 0)
                    lblStatus.Text = "Ничего не найдено.";
                else
                    lblStatus.Text = "Полных: " + _fullMatches.Count + ", частичных: " + _partialMatches.Count +
                                     (_archiveMatches != null ? ", в архивах: " + archiveCount : "");

                // Enabled only when partial matches exist; the button text was reset to its show
                // state before the search.
                btnShowPartial.Enabled = _partialMatches.Count > 0;
                Logger.LogInfo("Поиск файлов: \"" + query + "\" в \"" + root + "\", полных=" + _fullMatches.Count +
                               ", частичных=" + _partialMatches.Count);
            }
            catch (OperationCanceledException)
            {
                lblStatus.Text = "Отменено.";
                Logger.LogInfo("Поиск файлов отменён пользователем.");
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка при поиске файлов", ex);
                MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after success, cancellation or error, so the controls are always re-enabled
                // and the next search can start.
                _isSearching = false;
                progress.Style = ProgressBarStyle.Continuous;
                btnSearch.Enabled = true;
                btnBrowse.Enabled = true;
                btnCancel.Enabled = false;
                _cts = null;
            }
        }

        /// <summary>
        /// Trims trailing separators from the full path and checks for a letter-colon pair: "D:\"
        /// becomes "D:" and returns true, "D:\Data" returns false; a path GetFullPath rejects also
        /// returns false.
        /// </summary>
        private static bool IsDriveRoot(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string full = Path.GetFullPath(path).TrimEnd('\\', '/');
                return full.Length == 2 && full[1] == ':';
            }
            catch { return false; }
        }

        /// <summary>
        /// Rebuilds the list from scratch: full matches first, partial ones only when shown, then
        /// archive entries, so toggling partial results needs no other state.
        /// </summary>
        private void PopulateResults()
        {
            listResults.BeginUpdate();
            try
            {
                listResults.Items.Clear();
                foreach (var r in _fullMatches) AddResultItem(r, false);
                if (_showPartial)
                    foreach (var r in _partialMatches) AddResultItem(r, true);
                if (_archiveMatches != null)
                    foreach (var el in _archiveMatches) AddArchiveResultItem(el);
            }
            finally { listResults.EndUpdate(); }
        }

        /// <summary>
        /// The result goes into Tag for OpenSelected; folders show an empty size and the type
        /// "Папка", and an unknown date shows a dash.
        /// </summary>
        private void AddResultItem(FileSearchResult r, bool isPartial)
        {
            var item = new ListViewItem(r.Name ?? "");
            item.SubItems.Add(r.ParentFolder ?? "");
            item.SubItems.Add(r.IsDirectory ? "" : FormatSize(r.Size));
            item.SubItems.Add(r.Modified == DateTime.MinValue ? "—" : r.Modified.ToString("yyyy-MM-dd HH:mm"));
            item.SubItems.Add(r.IsDirectory ? "Папка" : Path.GetExtension(r.Name ?? "").TrimStart('.'));
            item.Tag = r;

            if (isPartial)
            {
                item.BackColor = Color.FromArgb(220, 235, 250);
                item.ForeColor = Color.FromArgb(0, 50, 150);
            }
            else
            {
                item.BackColor = Color.FromArgb(220, 245, 220);
                item.ForeColor = Color.FromArgb(0, 100, 0);
            }

            listResults.Items.Add(item);
        }

        /// <summary>
        /// The folder column joins the archive path with the entry's folder inside it; the entry
        /// stays in Tag so OpenSelected can extract it.
        /// </summary>
        private void AddArchiveResultItem(ArchiveEntryInfo e)
        {
            var item = new ListViewItem(e.EntryName ?? "");
            item.SubItems.Add("[архив] " + e.ArchivePath + (string.IsNullOrEmpty(e.EntryFolder) ? "" : " / " + e.EntryFolder));
            item.SubItems.Add(FormatSize(e.Size));
            item.SubItems.Add(e.LastModified == DateTime.MinValue ? "—" : e.LastModified.ToString("yyyy-MM-dd HH:mm"));
            item.SubItems.Add(e.Extension);
            item.Tag = e;
            item.BackColor = Color.FromArgb(240, 230, 250);
            item.ForeColor = Color.FromArgb(80, 0, 120);
            listResults.Items.Add(item);
        }

        /// <summary>
        /// Toggles partial results in the list and the tree together and flips the button text to
        /// match.
        /// </summary>
        private void BtnShowPartial_Click(object sender, EventArgs e)
        {
            _showPartial = !_showPartial;
            PopulateResults();
            UpdateTreeHighlight();
            btnShowPartial.Text = _showPartial ? "Скрыть частичные" : "Показать частичные";
        }

        private void ResetTreeHighlight()
        {
            ApplyRecursiveClear(treeFolders.Nodes);
        }

        /// <summary>
        /// Recursion stops at nodes holding only the placeholder; their children do not exist yet
        /// and get colours when loaded.
        /// </summary>
        private void ApplyRecursiveClear(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                n.BackColor = Color.Empty;
                n.ForeColor = Color.Empty;
                if (n.Nodes.Count > 0 && n.Nodes[0].Text != "__placeholder__")
                    ApplyRecursiveClear(n.Nodes);
            }
        }

        private void UpdateTreeHighlight()
        {
            ApplyRecursiveHighlight(treeFolders.Nodes);
        }

        /// <summary>
        /// Walks only loaded nodes and recolours each from the current folder sets, so partial
        /// highlights appear or vanish as _showPartial changes.
        /// </summary>
        private void ApplyRecursiveHighlight(TreeNodeCollection nodes)
        {
            foreach (TreeNode n in nodes)
            {
                if (n.Tag is string path && path != "__placeholder__")
                    ApplyNodeHighlight(n, path);
                if (n.Nodes.Count > 0 && n.Nodes[0].Text != "__placeholder__")
                    ApplyRecursiveHighlight(n.Nodes);
            }
        }

        private void UpdateButtons()
        {
            btnOpenFolder.Enabled = listResults.SelectedItems.Count > 0;
        }

        /// <summary>
        /// Only the first selected item is used, which is the only one since MultiSelect is off.
        /// </summary>
        private void OpenSelected()
        {
            if (listResults.SelectedItems.Count == 0) return;
            var item = listResults.SelectedItems[0];

            // Запись из архива — извлекаем по требованию в выбранную папку и открываем в Проводнике.
            if (item.Tag is ArchiveEntryInfo archEntry)
            {
                // An archive entry is extracted into a folder the user picks, starting from the
                // default folder ArchiveHelper suggests for that archive.
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Куда извлечь файл «" + archEntry.EntryName + "»?";
                    dlg.SelectedPath = ArchiveHelper.DefaultExtractFolder(archEntry.ArchivePath);
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    try
                    {
                        ArchiveHelper.ExtractEntry(archEntry.ArchivePath, archEntry.EntryKey, dlg.SelectedPath, null);
                        Logger.LogInfo("Извлечено из архива: \"" + archEntry.ArchivePath + "!" + archEntry.EntryKey + "\" → \"" + dlg.SelectedPath + "\"");
                        if (MessageBox.Show("Файл извлечён. Открыть папку?", "Готово", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                        {
                            // The extracted file's path is rebuilt from the target folder and the
                            // sanitized entry key, so Explorer can select it.
                            string extractedPath = Path.Combine(dlg.SelectedPath, ArchiveHelper.SanitizeEntryKey(archEntry.EntryKey));
                            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + extractedPath + "\"");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Не удалось извлечь из архива", ex);
                        MessageBox.Show("Не удалось извлечь: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                return;
            }

            if (!(item.Tag is FileSearchResult r)) return;
            try
            {
                // A folder opens in Explorer; a file opens its parent folder with the file
                // selected through /select.
                if (r.IsDirectory)
                    System.Diagnostics.Process.Start("explorer.exe", r.FullPath);
                else
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + r.FullPath + "\"");
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось открыть папку", ex);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest suffix is reached: 1536
        /// gives "1.5 КБ", 500 gives "500 Б", and anything past terabytes stays in ТБ.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] suffixes = { "Б", "КБ", "МБ", "ГБ", "ТБ" };
            double sz = bytes;
            int i = 0;
            while (sz >= 1024 && i < suffixes.Length - 1) { sz /= 1024; i++; }
            return sz.ToString("0.##") + " " + suffixes[i];
        }

        /// <summary>
        /// Runs on the worker task; a query with * or ? is matched as a whole-name mask, otherwise
        /// as a substring, so "rep" matches "report.txt" and "*.txt" matches only names ending in
        /// .txt.
        /// </summary>
        private List<ArchiveEntryInfo> SearchInsideArchives(string root, string query, bool matchCase, bool filesOnly, IProgress<string> reporter, CancellationToken token)
        {
            var result = new List<ArchiveEntryInfo>();
            StringComparison cmp = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

            bool wildcards = query.IndexOfAny(new[] { '*', '?' }) >= 0;

            foreach (string archive in EnumerateArchivesSafe(root))
            {
                // Cancellation is checked once per archive, so a large archive is read fully
                // before the search stops.
                token.ThrowIfCancellationRequested();

                List<ArchiveEntryInfo> entries;
                // Archives that ReadEntries rejects with InvalidOperationException are skipped and
                // the scan goes on.
                try { entries = ArchiveHelper.ReadEntries(archive, null); }
                catch (InvalidOperationException) { continue; }

                foreach (var e in entries)
                {
                    if (filesOnly && string.IsNullOrEmpty(e.EntryName)) continue;

                    bool match;
                    if (wildcards)
                    {
                        match = MatchesMask(e.EntryName, query, matchCase);
                    }
                    else
                    {
                        match = (e.EntryName.IndexOf(query, cmp) >= 0);
                    }
                    if (match) result.Add(e);
                }

                // Progress is reported at most every 200 ms, checked after each archive, using the
                // same timer as the first pass.
                if ((DateTime.Now - _lastReport).TotalMilliseconds > 200)
                {
                    _lastReport = DateTime.Now;
                    // The reporter was created on the UI thread, so the label is set there.
                    reporter.Report("В архивах найдено: " + result.Count);
                }
            }

            return result;
        }

        /// <summary>
        /// Walks the tree depth first with an explicit stack instead of recursion; directories that
        /// cannot be listed are skipped, and archives are yielded lazily so the caller can stop
        /// between them.
        /// </summary>
        private IEnumerable<string> EnumerateArchivesSafe(string root)
        {
            var pending = new Stack<string>();
            pending.Push(root);

            while (pending.Count > 0)
            {
                string dir = pending.Pop();

                string[] files = null;
                string[] subs = null;
                try { files = Directory.GetFiles(dir); } catch { }
                try { subs = Directory.GetDirectories(dir); } catch { }

                if (files != null)
                {
                    foreach (string f in files)
                        if (ArchiveHelper.IsArchive(f)) yield return f;
                }
                if (subs != null)
                {
                    foreach (string d in subs) pending.Push(d);
                }
            }
        }

        // Маска в стиле Windows: * — любое число символов, ? — один любой символ.
        private static bool MatchesMask(string name, string mask, bool matchCase)
        {
            // Regex.Escape turns * into \* and ? into \?, which are then replaced: "file?.doc"
            // becomes "^file.\.doc$", matching "file1.doc" but not "file12.doc"; the anchors make
            // the mask cover the whole name.
            if (string.IsNullOrEmpty(mask)) return false;
            string pattern = "^" + System.Text.RegularExpressions.Regex.Escape(mask)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";
            var opts = matchCase ? System.Text.RegularExpressions.RegexOptions.None : System.Text.RegularExpressions.RegexOptions.IgnoreCase;
            return System.Text.RegularExpressions.Regex.IsMatch(name ?? "", pattern, opts);
        }
    }
}
