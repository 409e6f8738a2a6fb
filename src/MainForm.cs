using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OneWaySync
{
    /// <summary>
    /// Главное окно: пары синхронизации, их исключения, инструменты и отслеживаемые
    /// файлы и папки с их версиями.
    /// Конфиг сохраняется после каждого изменения и при закрытии.
    /// </summary>
    public class MainForm : Form
    {
        private readonly string _configPath;
        private readonly SyncConfig _config;
        private readonly SyncEngine _engine = new SyncEngine();
        private readonly TrackedFileManager _tracked;
        private readonly List<PairWatcher> _watchers = new List<PairWatcher>();

        private ListView listPairs;
        private Button btnRemovePair;
        private Button btnSubfolder;
        private Button btnSync;
        private Button btnSyncAll;
        private Button btnPairExclusions;
        private CheckBox chkDelete;
        private CheckBox chkArchive;
        private ListView listTracked;
        private ListView listVersions;
        private Label lblStatus;
        // Пока флажки показывают выбранную пару, их CheckedChanged ничего не меняет.
        private bool _showingPair;

        public MainForm(string configPath)
        {
            _configPath = configPath;
            _config = SyncConfig.Load(configPath);
            _engine.SetGlobalExclusions(_config.Exclusions);
            _tracked = new TrackedFileManager(_config.TrackedFiles, _config.TrackedFolders);

            InitializeComponent();
            Icon = Properties.Resources.content_duplicate;

            if (CleanupDeletedAtStart(_config)) SaveConfig();
            RefreshPairs();
            RefreshTracked();
            // Событие приходит и из потоков таймеров и watcher'ов — переносим в поток окна.
            _tracked.TrackedFileChanged += () =>
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(new Action(() =>
                    {
                        RefreshTracked();
                        SaveConfig();
                    }));
            };
            // Запуск после создания окна: первое событие проверки уже будет куда доставить.
            Load += (s, e) =>
            {
                _tracked.Start();
                RestartWatchers();
            };
            FormClosed += (s, e) =>
            {
                _tracked.Dispose();
                foreach (var watcher in _watchers) watcher.Dispose();
                SaveConfig();
            };
        }

        private void InitializeComponent()
        {
            Text = "Односторонняя синхронизация";
            Width = 1100;
            Height = 760;
            MinimumSize = new Size(800, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Font;

            // --- Инструменты ---
            var toolsPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, Padding = new Padding(8, 6, 8, 4), WrapContents = false };
            var btnDuplicates = new Button { Text = "Поиск дублей...", Width = 140, Height = 28 };
            var btnSearch = new Button { Text = "Поиск файлов...", Width = 140, Height = 28 };
            var btnCompare = new Button { Text = "Сравнить архивы...", Width = 150, Height = 28 };
            var btnGlobalExclusions = new Button { Text = "Исключения для всех пар...", Width = 200, Height = 28 };
            btnDuplicates.Click += BtnDuplicates_Click;
            btnSearch.Click += (s, e) => { using (var form = new FileSearchForm()) form.ShowDialog(this); };
            btnCompare.Click += BtnCompareArchives_Click;
            btnGlobalExclusions.Click += BtnGlobalExclusions_Click;
            toolsPanel.Controls.AddRange(new Control[] { btnDuplicates, btnSearch, btnCompare, btnGlobalExclusions });

            // --- Пары ---
            var gbPairs = new GroupBox { Text = "Пары синхронизации", Dock = DockStyle.Top, Height = 260, Padding = new Padding(8) };
            var pairButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 72, WrapContents = true };
            var btnAddPair = new Button { Text = "Добавить пару...", Width = 140, Height = 28 };
            btnRemovePair = new Button { Text = "Удалить пару", Width = 120, Height = 28 };
            btnSubfolder = new Button { Text = "Подпапка...", Width = 110, Height = 28 };
            btnPairExclusions = new Button { Text = "Исключения пары...", Width = 150, Height = 28 };
            btnSync = new Button { Text = "Синхронизировать", Width = 150, Height = 28 };
            btnSyncAll = new Button { Text = "Синхронизировать все", Width = 170, Height = 28 };
            chkDelete = new CheckBox { Text = "Удалять лишнее в цели", Width = 190, Height = 28 };
            chkArchive = new CheckBox { Text = "Цель — архив .zip", Width = 160, Height = 28 };
            btnAddPair.Click += BtnAddPair_Click;
            btnRemovePair.Click += BtnRemovePair_Click;
            btnSubfolder.Click += BtnSubfolder_Click;
            btnPairExclusions.Click += BtnPairExclusions_Click;
            btnSync.Click += (s, e) => SyncPairs(new List<SyncPair> { SelectedPair });
            btnSyncAll.Click += (s, e) => SyncPairs(_config.Pairs.ToList());
            chkDelete.CheckedChanged += (s, e) => ChangeSelectedPair(p => p.DeleteEnabled = chkDelete.Checked);
            chkArchive.CheckedChanged += (s, e) => ChangeSelectedPair(p => p.TargetIsArchive = chkArchive.Checked);
            pairButtons.Controls.AddRange(new Control[] { btnAddPair, btnRemovePair, btnSubfolder, btnPairExclusions, chkDelete, chkArchive, btnSync, btnSyncAll });

            listPairs = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false,
                HideSelection = false
            };
            listPairs.Columns.Add("Источник", 330);
            listPairs.Columns.Add("Папка-приёмник", 300);
            listPairs.Columns.Add("Подпапка / архив", 170);
            listPairs.Columns.Add("Удаление", 130);
            listPairs.Columns.Add("Своих масок", 100, HorizontalAlignment.Right);
            listPairs.SelectedIndexChanged += (s, e) => UpdatePairControls();
            ListViewHeaderStyler.Apply(listPairs);
            gbPairs.Controls.Add(listPairs);
            gbPairs.Controls.Add(pairButtons);

            // --- Отслеживаемые файлы и папки ---
            var gbTracked = new GroupBox { Text = "Отслеживаемые файлы и папки", Dock = DockStyle.Fill, Padding = new Padding(8) };
            var trackedButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 72, WrapContents = true };
            var btnTrackFile = new Button { Text = "Отслеживать файл...", Width = 160, Height = 28 };
            var btnTrackFolder = new Button { Text = "Отслеживать папку...", Width = 170, Height = 28 };
            var btnSaveVersion = new Button { Text = "Сохранить версию...", Width = 160, Height = 28 };
            var btnRestore = new Button { Text = "Восстановить версию...", Width = 180, Height = 28 };
            var btnJournal = new Button { Text = "Журнал изменений", Width = 150, Height = 28 };
            var btnProtect = new Button { Text = "Защита вкл/выкл", Width = 140, Height = 28 };
            var btnUntrack = new Button { Text = "Прекратить отслеживание", Width = 190, Height = 28 };
            var btnCleanup = new Button { Text = "Очистить старые версии...", Width = 200, Height = 28 };
            btnTrackFile.Click += BtnTrackFile_Click;
            btnTrackFolder.Click += BtnTrackFolder_Click;
            btnSaveVersion.Click += BtnSaveVersion_Click;
            btnRestore.Click += BtnRestore_Click;
            btnJournal.Click += BtnJournal_Click;
            btnProtect.Click += (s, e) =>
            {
                ToggleProtection(SelectedTracked, SelectedVersion);
                SaveConfig();
                RefreshTracked();
            };
            btnUntrack.Click += BtnUntrack_Click;
            btnCleanup.Click += BtnCleanup_Click;
            trackedButtons.Controls.AddRange(new Control[] { btnTrackFile, btnTrackFolder, btnSaveVersion, btnRestore, btnJournal, btnProtect, btnUntrack, btnCleanup });

            var trackedSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, Width = 1060, SplitterDistance = 560 };
            listTracked = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, HideSelection = false };
            listTracked.Columns.Add("Тип", 50);
            listTracked.Columns.Add("Источник", 140);
            listTracked.Columns.Add("Папка приёма", 110);
            listTracked.Columns.Add("Статус", 95);
            listTracked.Columns.Add("Версий", 55, HorizontalAlignment.Right);
            listTracked.Columns.Add("Последняя версия", 115);
            listTracked.Columns.Add("Защита", 60);
            listTracked.SelectedIndexChanged += (s, e) => RefreshVersions();
            ListViewHeaderStyler.Apply(listTracked);
            listVersions = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, HideSelection = false };
            listVersions.Columns.Add("№", 35, HorizontalAlignment.Right);
            listVersions.Columns.Add("Сохранена", 130);
            listVersions.Columns.Add("Комментарий", 150);
            listVersions.Columns.Add("Размер", 70, HorizontalAlignment.Right);
            listVersions.Columns.Add("Отметки", 110);
            ListViewHeaderStyler.Apply(listVersions);
            trackedSplit.Panel1.Controls.Add(listTracked);
            trackedSplit.Panel2.Controls.Add(listVersions);
            gbTracked.Controls.Add(trackedSplit);
            gbTracked.Controls.Add(trackedButtons);

            lblStatus = new Label { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(8, 0, 8, 0), TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText };

            Controls.Add(gbTracked);
            Controls.Add(gbPairs);
            Controls.Add(toolsPanel);
            Controls.Add(lblStatus);
        }

        /// <summary>
        /// Автоочистка корзин _deleted_ при запуске, если она включена в DeletedCleanupDialog:
        /// те же корни, что и у кнопки «Очистка корзины...» окна «Поиск дублей».
        /// </summary>
        /// <returns>true, если очистка выполнялась (LastDeletedCleanup изменён).</returns>
        public static bool CleanupDeletedAtStart(SyncConfig config)
        {
            if (!config.AutoCleanupDeleted) return false;
            var result = DeletedFolderCleaner.Clean(DuplicateFinderForm.GetCleanupRoots(config, null), config.DeletedRetentionDays);
            config.LastDeletedCleanup = DateTime.Now;
            Logger.LogInfo("Автоочистка _deleted_ при запуске: удалено=" + result.FoldersDeleted + ", ошибок=" + result.Errors);
            return true;
        }

        /// <summary>
        /// Раскладывает записи двух архивов: только в первом, только во втором, изменённые
        /// (тот же путь, другой размер или время изменения) и число одинаковых.
        /// </summary>
        public static (List<string> onlyIn1, List<string> onlyIn2, List<string> changed, int same) CompareArchives(
            List<ArchiveEntryInfo> entries1, List<ArchiveEntryInfo> entries2)
        {
            var second = new Dictionary<string, ArchiveEntryInfo>();
            foreach (var entry in entries2) second[entry.EntryKey] = entry;

            var onlyIn1 = new List<string>();
            var changed = new List<string>();
            int same = 0;
            foreach (var entry in entries1)
            {
                if (!second.TryGetValue(entry.EntryKey, out var other)) onlyIn1.Add(entry.EntryKey);
                else if (other.Size != entry.Size || other.LastModified != entry.LastModified) changed.Add(entry.EntryKey);
                else same++;
            }
            var first = new HashSet<string>(entries1.Select(e => e.EntryKey));
            var onlyIn2 = entries2.Select(e => e.EntryKey).Where(k => !first.Contains(k)).ToList();
            return (onlyIn1, onlyIn2, changed, same);
        }

        private void SaveConfig()
        {
            try { _config.Save(_configPath); }
            catch (Exception ex) { Logger.LogError("Не удалось сохранить конфиг", ex); }
        }

        // -------------------------------------------------------
        // Пары
        // -------------------------------------------------------

        private SyncPair SelectedPair => listPairs.SelectedItems.Count > 0 ? listPairs.SelectedItems[0].Tag as SyncPair : null;

        private void RefreshPairs()
        {
            var selected = SelectedPair;
            listPairs.BeginUpdate();
            listPairs.Items.Clear();
            foreach (var pair in _config.Pairs)
            {
                var item = new ListViewItem(pair.SourcePath) { Tag = pair };
                item.SubItems.Add(pair.TargetPath);
                item.SubItems.Add(_engine.GetSubfolderName(pair) + (pair.TargetIsArchive ? ".zip" : ""));
                item.SubItems.Add(pair.DeleteEnabled ? "удалять лишнее" : "без удаления");
                item.SubItems.Add((pair.Exclusions?.Count ?? 0).ToString());
                listPairs.Items.Add(item);
                item.Selected = pair == selected;
            }
            listPairs.EndUpdate();
            UpdatePairControls();
        }

        private void UpdatePairControls()
        {
            var pair = SelectedPair;
            foreach (var control in new Control[] { btnRemovePair, btnSubfolder, btnPairExclusions, btnSync, chkDelete, chkArchive })
                control.Enabled = pair != null;
            _showingPair = true;
            chkDelete.Checked = pair != null && pair.DeleteEnabled;
            chkArchive.Checked = pair != null && pair.TargetIsArchive;
            _showingPair = false;
        }

        /// <summary>Пары добавлены, удалены или изменены: сохранить, показать и следить заново.</summary>
        private void PairsChanged()
        {
            SaveConfig();
            RefreshPairs();
            RestartWatchers();
        }

        /// <summary>По watcher'у на каждую пару — синхронизация в реальном времени.</summary>
        private void RestartWatchers()
        {
            foreach (var watcher in _watchers) watcher.Dispose();
            _watchers.Clear();
            foreach (var pair in _config.Pairs)
            {
                var watcher = new PairWatcher(_engine, pair);
                watcher.Start();
                _watchers.Add(watcher);
            }
        }

        private void ChangeSelectedPair(Action<SyncPair> change)
        {
            var pair = SelectedPair;
            if (_showingPair || pair == null) return;
            change(pair);
            PairsChanged();
        }

        private string PickFolder(string description)
        {
            using (var dlg = new FolderBrowserDialog { Description = description })
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
        }

        /// <summary>Строка из InputDialog; null — пользователь отказался.</summary>
        private string AskText(string title, string prompt, string defaultText)
        {
            using (var dlg = new InputDialog(title, prompt, defaultText))
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.InputText ?? "" : null;
        }

        private void BtnAddPair_Click(object sender, EventArgs e)
        {
            string source = PickFolder("Исходная папка пары");
            if (source == null) return;
            string target = PickFolder("Папка-приёмник: в ней будет подпапка или архив пары");
            if (target == null) return;

            var pair = new SyncPair { SourcePath = source, TargetPath = target };
            var type = ProjectDetector.Detect(source);
            if (type != ProjectType.None)
            {
                using (var dlg = new AutoExclusionDialog(type, ProjectDetector.GetServiceFolders(type), ProjectDetector.GetImportantFolders(type)))
                {
                    dlg.ShowDialog(this);
                    if (dlg.ApplyExclusions) pair.Exclusions = dlg.SelectedExclusions;
                }
            }
            _config.Pairs.Add(pair);
            Logger.LogInfo("Добавлена пара: \"" + source + "\" → \"" + target + "\"");
            PairsChanged();
        }

        private void BtnRemovePair_Click(object sender, EventArgs e)
        {
            var pair = SelectedPair;
            if (pair == null) return;
            if (MessageBox.Show("Удалить пару \"" + pair.SourcePath + "\"?\n\nФайлы в цели не удаляются.", "Подтверждение",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _config.Pairs.Remove(pair);
            Logger.LogInfo("Удалена пара: \"" + pair.SourcePath + "\"");
            PairsChanged();
        }

        private void BtnSubfolder_Click(object sender, EventArgs e)
        {
            var pair = SelectedPair;
            if (pair == null) return;
            string name = AskText("Подпапка пары", "Имя подпапки или архива в цели (пусто — имя исходной папки):", pair.SubfolderName);
            if (name == null) return;
            pair.SubfolderName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            PairsChanged();
        }

        private void BtnPairExclusions_Click(object sender, EventArgs e)
        {
            var pair = SelectedPair;
            if (pair == null) return;
            using (var form = new ExclusionEditorForm(_config, pair))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            PairsChanged();
        }

        private void BtnGlobalExclusions_Click(object sender, EventArgs e)
        {
            using (var form = new ExclusionEditorForm(_config))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
            }
            _engine.SetGlobalExclusions(_config.Exclusions);
            SaveConfig();
        }

        private async void SyncPairs(List<SyncPair> pairs)
        {
            btnSync.Enabled = btnSyncAll.Enabled = false;
            lblStatus.Text = "Синхронизация...";
            var errors = new List<string>();
            foreach (var pair in pairs)
            {
                try
                {
                    await Task.Run(() => _engine.FullSync(pair));
                    Logger.LogInfo("Синхронизирована пара: \"" + pair.SourcePath + "\" → \"" + pair.TargetPath + "\"");
                }
                catch (Exception ex)
                {
                    Logger.LogError("Ошибка синхронизации пары: " + pair.SourcePath, ex);
                    errors.Add(pair.SourcePath + ": " + ex.Message);
                }
            }
            lblStatus.Text = "Синхронизировано пар: " + (pairs.Count - errors.Count) + " из " + pairs.Count +
                             (errors.Count > 0 ? ", с ошибками: " + errors.Count : "") + " (" + DateTime.Now.ToString("HH:mm:ss") + ")";
            btnSyncAll.Enabled = true;
            UpdatePairControls();
            if (errors.Count > 0)
                MessageBox.Show(string.Join("\n", errors), "Ошибка синхронизации", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        // -------------------------------------------------------
        // Отслеживаемые файлы и папки
        // -------------------------------------------------------

        private object SelectedTracked => listTracked.SelectedItems.Count > 0 ? listTracked.SelectedItems[0].Tag : null;

        private object SelectedVersion => listVersions.SelectedItems.Count > 0 ? listVersions.SelectedItems[0].Tag : null;

        private void RefreshTracked()
        {
            var selected = SelectedTracked;
            var selectedVersion = SelectedVersion;
            listTracked.BeginUpdate();
            listTracked.Items.Clear();
            foreach (var f in _tracked.GetAll())
                AddTrackedRow(f, "файл", f.SourcePath, f.ReceiveFolder, f.Status, f.Versions.Count, f.LastVersionAt, f.IsProtected, selected);
            foreach (var f in _tracked.GetAllFolders())
                AddTrackedRow(f, "папка", f.SourcePath, f.ReceiveFolder, f.Status, f.Versions.Count, f.LastVersionAt, f.IsProtected, selected);
            listTracked.EndUpdate();
            RefreshVersions(selectedVersion);
        }

        private void AddTrackedRow(object entry, string kind, string source, string receive, TrackedStatus status,
            int versions, DateTime lastVersion, bool isProtected, object selected)
        {
            var item = new ListViewItem(kind) { Tag = entry };
            item.SubItems.Add(source);
            item.SubItems.Add(receive);
            item.SubItems.Add(StatusText(status));
            item.SubItems.Add(versions.ToString());
            item.SubItems.Add(lastVersion == DateTime.MinValue ? "" : lastVersion.ToString("yyyy-MM-dd HH:mm"));
            item.SubItems.Add(isProtected ? "да" : "");
            listTracked.Items.Add(item);
            item.Selected = entry == selected;
        }

        private static string StatusText(TrackedStatus status)
        {
            switch (status)
            {
                case TrackedStatus.Tracked: return "без изменений";
                case TrackedStatus.Modified: return "изменён";
                case TrackedStatus.NotFound: return "не найден";
                default: return "ошибка";
            }
        }

        private void RefreshVersions(object selectedVersion = null)
        {
            listVersions.BeginUpdate();
            listVersions.Items.Clear();
            var entry = SelectedTracked;
            if (entry is TrackedFile file)
                foreach (var v in file.Versions)
                    AddVersionRow(v, v.Number, v.SavedAt, v.Comment, v.Size, v.IsInitial, v.IsProtected, selectedVersion);
            else if (entry is TrackedFolder folder)
                foreach (var v in folder.Versions)
                    AddVersionRow(v, v.Number, v.SavedAt, v.Comment, v.Size, v.IsInitial, v.IsProtected, selectedVersion);
            listVersions.EndUpdate();
        }

        private void AddVersionRow(object version, int number, DateTime savedAt, string comment, long size, bool isInitial, bool isProtected,
            object selected)
        {
            var item = new ListViewItem(number.ToString()) { Tag = version };
            item.SubItems.Add(savedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(comment);
            item.SubItems.Add(size.ToString("N0"));
            item.SubItems.Add(string.Join(", ", new[] { isInitial ? "начальная" : null, isProtected ? "защищена" : null }.Where(m => m != null)));
            listVersions.Items.Add(item);
            item.Selected = version == selected;
        }

        /// <summary>
        /// Защита от очистки: выбрана версия — переключается она, иначе — сама запись.
        /// </summary>
        public static void ToggleProtection(object entry, object version)
        {
            if (version is FileVersion fileVersion) fileVersion.IsProtected = !fileVersion.IsProtected;
            else if (version is FolderVersion folderVersion) folderVersion.IsProtected = !folderVersion.IsProtected;
            else if (entry is TrackedFile file) file.IsProtected = !file.IsProtected;
            else if (entry is TrackedFolder folder) folder.IsProtected = !folder.IsProtected;
        }

        /// <summary>Ошибки (например, файл не найден) показываются, а не выбрасываются.</summary>
        private void RunTracked(Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка отслеживания", ex);
                MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnTrackFile_Click(object sender, EventArgs e)
        {
            string file;
            using (var dlg = new OpenFileDialog { Title = "Файл для отслеживания" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                file = dlg.FileName;
            }
            string receive = PickFolder("Папка приёма: текущая копия и версии файла");
            if (receive == null) return;
            RunTracked(() => _tracked.AddFile(file, receive));
        }

        private void BtnTrackFolder_Click(object sender, EventArgs e)
        {
            string folder = PickFolder("Папка для отслеживания");
            if (folder == null) return;
            string receive = PickFolder("Папка приёма: версии папки (ZIP) и журнал изменений");
            if (receive == null) return;
            RunTracked(() => _tracked.AddFolder(folder, receive));
        }

        private void BtnSaveVersion_Click(object sender, EventArgs e)
        {
            var entry = SelectedTracked;
            if (entry == null) return;
            string comment = AskText("Сохранить версию", "Комментарий к версии:", "");
            if (comment == null) return;
            RunTracked(() =>
            {
                if (entry is TrackedFile file) _tracked.SaveVersion(file, comment);
                else _tracked.SaveFolderVersion((TrackedFolder)entry, comment);
            });
        }

        private void BtnRestore_Click(object sender, EventArgs e)
        {
            var entry = SelectedTracked;
            var version = SelectedVersion;
            if (entry == null || version == null) return;
            var answer = MessageBox.Show("Сохранить текущее состояние как новую версию перед восстановлением?",
                "Восстановление версии", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            string comment = AskText("Восстановление версии", "Комментарий к восстановлению:", "");
            if (comment == null) return;
            bool saveCurrent = answer == DialogResult.Yes;
            RunTracked(() =>
            {
                if (entry is TrackedFile file) _tracked.RestoreVersion(file, (FileVersion)version, saveCurrent, comment);
                else _tracked.RestoreFolderVersion((TrackedFolder)entry, (FolderVersion)version, saveCurrent, comment);
            });
        }

        private void BtnJournal_Click(object sender, EventArgs e)
        {
            if (!(SelectedTracked is TrackedFolder folder)) return;
            string journal = _tracked.ReadChangedFilesLog(folder);
            using (var form = new Form { Text = "Журнал изменений: " + folder.SourcePath, Width = 800, Height = 500, StartPosition = FormStartPosition.CenterParent, Font = Font })
            {
                form.Controls.Add(new TextBox
                {
                    Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both,
                    Text = journal.Length > 0 ? journal : "(журнал пуст)"
                });
                form.ShowDialog(this);
            }
        }

        private void BtnUntrack_Click(object sender, EventArgs e)
        {
            var entry = SelectedTracked;
            if (entry == null) return;
            if (MessageBox.Show("Прекратить отслеживание?\n\nКопии и версии в папке приёма остаются.", "Подтверждение",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            if (entry is TrackedFile file) _tracked.RemoveTracking(file);
            else _tracked.RemoveFolderTracking((TrackedFolder)entry);
        }

        private void BtnCleanup_Click(object sender, EventArgs e)
        {
            string text = AskText("Очистка старых версий", "Удалить версии старше (дней):", "30");
            if (text == null) return;
            if (!int.TryParse(text.Trim(), out int days) || days < 0)
            {
                MessageBox.Show("Введите число дней.", "Очистка старых версий", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var files = _tracked.PreviewCleanup(days);
            var folders = _tracked.PreviewFolderCleanup(days);
            int count = files.VersionsDeleted + folders.VersionsDeleted;
            if (count == 0)
            {
                MessageBox.Show("Нет версий старше " + days + " дн. Начальные и защищённые версии не удаляются.",
                    "Очистка старых версий", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("Будет удалено версий: " + count + " (записей: " + (files.FilesProcessed + folders.FilesProcessed) +
                    ", байт: " + (files.BytesFreed + folders.BytesFreed).ToString("N0") + ").\nНачальные и защищённые версии не удаляются. Продолжить?",
                    "Очистка старых версий", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            var fileResult = _tracked.ExecuteCleanup(days);
            var folderResult = _tracked.ExecuteFolderCleanup(days);
            MessageBox.Show("Удалено версий: " + (fileResult.VersionsDeleted + folderResult.VersionsDeleted) +
                ". Ошибок: " + (fileResult.Errors + folderResult.Errors) + ".", "Очистка старых версий", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // -------------------------------------------------------
        // Инструменты
        // -------------------------------------------------------

        private void BtnDuplicates_Click(object sender, EventArgs e)
        {
            using (var form = new DuplicateFinderForm(SelectedPair?.SourcePath, _config, _configPath))
                form.ShowDialog(this);
            // Окно поиска дублей запоминает в конфиге свой размер и положение.
            SaveConfig();
        }

        private void BtnCompareArchives_Click(object sender, EventArgs e)
        {
            string first = PickArchive("Первый архив");
            if (first == null) return;
            string second = PickArchive("Второй архив");
            if (second == null) return;
            try
            {
                var (onlyIn1, onlyIn2, changed, same) = CompareArchives(ArchiveHelper.ReadEntries(first), ArchiveHelper.ReadEntries(second));
                Logger.LogInfo("Сравнение архивов \"" + first + "\" и \"" + second + "\": только в 1=" + onlyIn1.Count +
                               ", только в 2=" + onlyIn2.Count + ", изменено=" + changed.Count + ", одинаково=" + same);
                using (var form = new ArchiveCompareForm(first, second, onlyIn1, onlyIn2, changed, same))
                    form.ShowDialog(this);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка сравнения архивов", ex);
                MessageBox.Show("Ошибка: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private string PickArchive(string title)
        {
            using (var dlg = new OpenFileDialog
            {
                Title = title,
                Filter = "Архивы|*.zip;*.7z;*.rar;*.tar;*.gz;*.tgz;*.bz2;*.tbz;*.xz;*.txz|Все файлы|*.*"
            })
                return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
        }
    }
}
