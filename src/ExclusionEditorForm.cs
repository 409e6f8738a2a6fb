/*
 * Dialog that edits a list of exclusion masks: either the global list in SyncConfig or the list of
 * a single SyncPair. Edits go to a private copy, so closing with Cancel leaves the original list
 * as it was, and Save normalizes the copy and assigns it back. Each change to the copy is followed
 * by RefreshUI, which rebuilds the sorted view, recomputes the preset checkboxes and updates the
 * count and button states. The preset checkboxes both show whether a whole preset set is present
 * and add or remove that set when the user toggles one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace OneWaySync
{
    public class ExclusionEditorForm : Form
    {
        private ListView listMasks;
        private Button btnAdd;
        private Button btnRemove;
        private Button btnEdit;
        private Button btnReset;
        private Button btnSave;
        private Button btnCancel;
        private CheckBox chkUnity;
        private CheckBox chkVs;
        private CheckBox chkCommon;
        private Label lblInfo;

        // _working — рабочая копия списка масок, в нее пишет редактор; на Save
        // результат нормализуется и записывается обратно в пару или в _config.
        private readonly SyncConfig _config;
        private readonly List<string> _working;

        // SyncPair, если редактор открыт для конкретной пары.
        // При null редактор работает в глобальном режиме.
        private readonly SyncPair _targetPair;

        /// <summary>
        /// Set while SyncCheckboxes assigns checkbox states, so the CheckedChanged handlers ignore
        /// those assignments. Without it, deleting one Unity mask would uncheck the Unity box in
        /// code, and the handler would then remove the rest of the Unity set.
        /// </summary>
        private bool _suppressChecks;

        /// <summary>
        /// Global mode: no pair is targeted.
        /// </summary>
        public ExclusionEditorForm(SyncConfig config) : this(config, null)
        {
        }

        public ExclusionEditorForm(SyncConfig config, SyncPair pair)
        {
            _config = config;
            _targetPair = pair;

            // Берём список масок пары, если редактор открыт для пары, иначе глобальный список.
            List<string> source = (pair != null) ? pair.Exclusions : config.Exclusions;
            // A missing source list starts out empty.
            _working = source != null ? new List<string>(source) : new List<string>();

            // Controls must exist before RefreshUI fills them.
            InitializeComponent();
            RefreshUI();
        }

        // Возвращает копию списка без пустых, с триммингом, без дубликатов
        // (регистронезависимо). Порядок сохраняется.
        private static List<string> Normalize(IEnumerable<string> source)
        {
            var result = new List<string>();
            if (source == null)
                return result;

            // For " *.tmp", "*.TMP", "" and "Library", the result is "*.tmp" and "Library": the
            // first spelling of a mask wins.
            foreach (var item in source)
            {
                if (string.IsNullOrWhiteSpace(item))
                    continue;

                string trimmed = item.Trim();
                bool dup = result.Any(x => string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase));
                if (!dup)
                    result.Add(trimmed);
            }

            return result;
        }

        /// <summary>
        /// Docked controls are laid out from the last added to the first. The hint and preset panel
        /// therefore stack at the top, the button row and status line sit at the bottom, and the
        /// list, added first, fills the remaining space. LabelEdit lets rows be edited in place,
        /// with the outcome handled by ListMasks_AfterLabelEdit.
        /// </summary>
        private void InitializeComponent()
        {
            // Заголовок окна
            Text = (_targetPair == null)
                ? "Исключения (для всех пар)"
                : "Исключения пары: " + new DirectoryInfo(_targetPair.SourcePath).Name;
            Width = 521;
            Height = 480;
            MinimumSize = new Size(480, 440);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Font;
            this.Icon = Properties.Resources.content_duplicate;

            // --- Подсказка сверху ---
            var lblHint = new Label
            {
                Dock = DockStyle.Top,
                Height = 52,
                Padding = new Padding(12, 8, 12, 8),
                Text = (_targetPair == null)
                    ? "Файлы и папки, попадающие под эти маски, не копируются\nв приёмную папку ни для одной пары."
                    : "Эти маски действуют только для пары:\n" + _targetPair.SourcePath +
                      "  →  " + Path.Combine(_targetPair.TargetPath, _targetPair.SubfolderName ?? "")
            };

            // --- Панель с чекбоксами-наборами ---
            var panelPresets = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(12, 8, 12, 8)
            };

            var lblSets = new Label
            {
                Text = "Наборы:",
                Left = 0,
                Top = 10,
                Width = 70,
                Height = 20
            };

            chkCommon = new CheckBox
            {
                Text = "Общие",
                Left = 75,
                Top = 8,
                Width = 80,
                Height = 22
            };

            chkUnity = new CheckBox
            {
                Text = "Unity",
                Left = 160,
                Top = 8,
                Width = 80,
                Height = 22
            };

            chkVs = new CheckBox
            {
                Text = "Visual Studio",
                Left = 245,
                Top = 8,
                Width = 120,
                Height = 22
            };

            chkCommon.CheckedChanged += ChkCommon_CheckedChanged;
            chkUnity.CheckedChanged += ChkUnity_CheckedChanged;
            chkVs.CheckedChanged += ChkVs_CheckedChanged;

            panelPresets.Controls.Add(lblSets);
            panelPresets.Controls.Add(chkCommon);
            panelPresets.Controls.Add(chkUnity);
            panelPresets.Controls.Add(chkVs);

            // --- ListView ---
            listMasks = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                LabelEdit = true,
                MultiSelect = false
            };
            listMasks.Columns.Add("Маска", 160);
            listMasks.Columns.Add("Тип", 160);
            listMasks.Columns.Add("Источник", 160);
            listMasks.SelectedIndexChanged += (s, e) => UpdateButtons();
            listMasks.AfterLabelEdit += ListMasks_AfterLabelEdit;
            listMasks.DoubleClick += (s, e) => BtnEdit_Click(s, e);

            ListViewHeaderStyler.Apply(listMasks);

            // --- Панель кнопок ---
            var panelButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 82,
                Padding = new Padding(10, 10, 10, 10),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };

            btnAdd = new Button
            {
                Text = "Добавить",
                Width = 100,
                Height = 28,
                Margin = new Padding(0, 0, 6, 0)
            };

            btnEdit = new Button
            {
                Text = "Изменить",
                Width = 100,
                Height = 28,
                Margin = new Padding(0, 0, 6, 0),
                Enabled = false
            };

            btnRemove = new Button
            {
                Text = "Удалить",
                Width = 100,
                Height = 28,
                Margin = new Padding(0, 0, 6, 0),
                Enabled = false
            };

            btnReset = new Button
            {
                Text = (_targetPair == null) ? "Сбросить" : "Очистить",
                Width = 100,
                Height = 28,
                Margin = new Padding(0, 0, 6, 0)
            };

            btnSave = new Button
            {
                Text = "Сохранить",
                Width = 100,
                Height = 28,
                Margin = new Padding(0, 3, 6, 0)
            };

            btnCancel = new Button
            {
                Text = "Отмена",
                Width = 100,
                Height = 28,
                Margin = new Padding(0, 3, 6, 0)
            };

            btnAdd.Click += BtnAdd_Click;
            btnEdit.Click += BtnEdit_Click;
            btnRemove.Click += BtnRemove_Click;
            btnReset.Click += BtnReset_Click;
            btnSave.Click += BtnSave_Click;
            btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            panelButtons.Controls.AddRange(new Control[] { btnAdd, btnEdit, btnRemove, btnReset, btnSave, btnCancel });

            // --- Строка статуса снизу ---
            var panelStatus = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 24,
                Padding = new Padding(12, 0, 12, 0)
            };

            lblInfo = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = SystemColors.GrayText
            };

            panelStatus.Controls.Add(lblInfo);

            // --- Порядок добавления: сверху вниз ---
            Controls.Add(listMasks);
            Controls.Add(panelStatus);
            Controls.Add(panelButtons);
            Controls.Add(panelPresets);
            Controls.Add(lblHint);

            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private void RefreshUI()
        {
            RebuildList();
            SyncCheckboxes();
            UpdateStatus();
            UpdateButtons();
        }

        /// <summary>
        /// The view is sorted case-insensitively while _working keeps its own order. Row positions
        /// do not match list indices, so handlers find masks by text.
        /// </summary>
        private void RebuildList()
        {
            listMasks.BeginUpdate();
            try
            {
                listMasks.Items.Clear();
                var sorted = _working.OrderBy(m => m, StringComparer.CurrentCultureIgnoreCase).ToList();
                foreach (var m in sorted)
                    AddMaskRow(m);
            }
            finally
            {
                listMasks.EndUpdate();
            }
        }

        private void AddMaskRow(string mask)
        {
            var item = new ListViewItem(mask);
            item.SubItems.Add(ClassifyMask(mask));
            item.SubItems.Add(ClassifySource(mask));
            // Masks found in none of the preset sets are shown in blue.
            if (string.Equals(ClassifySource(mask), "Пользовательская", StringComparison.OrdinalIgnoreCase))
                item.ForeColor = Color.FromArgb(0, 100, 180);
            listMasks.Items.Add(item);
        }

        private void SyncCheckboxes()
        {
            _suppressChecks = true;
            try
            {
                chkCommon.Checked = AllPresent(ExclusionMatcher.GetDefaultMasks());
                chkUnity.Checked = AllPresent(ExclusionMatcher.GetUnityMasks());
                chkVs.Checked = AllPresent(ExclusionMatcher.GetVsMasks());
            }
            finally
            {
                _suppressChecks = false;
            }
        }

        private bool AllPresent(List<string> set)
        {
            // An empty or missing set counts as absent, so its checkbox stays unchecked.
            if (set == null || set.Count == 0)
                return false;
            foreach (var m in set)
            {
                if (!_working.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
            return true;
        }

        private void UpdateStatus()
        {
            lblInfo.Text = "Всего масок: " + _working.Count;
        }

        private void UpdateButtons()
        {
            bool enabled = listMasks.SelectedItems.Count > 0;
            btnEdit.Enabled = enabled;
            btnRemove.Enabled = enabled;
        }

        // Переключение чекбокса пользователем добавляет или убирает набор целиком.
        private void ChkCommon_CheckedChanged(object sender, EventArgs e)
        {
            if (_suppressChecks)
                return;
            ApplySet(ExclusionMatcher.GetDefaultMasks(), chkCommon.Checked);
        }

        private void ChkUnity_CheckedChanged(object sender, EventArgs e)
        {
            if (_suppressChecks)
                return;
            ApplySet(ExclusionMatcher.GetUnityMasks(), chkUnity.Checked);
        }

        private void ChkVs_CheckedChanged(object sender, EventArgs e)
        {
            if (_suppressChecks)
                return;
            ApplySet(ExclusionMatcher.GetVsMasks(), chkVs.Checked);
        }

        /// <summary>
        /// Checking adds the set's missing masks at the end, in set order. Unchecking removes every
        /// entry equal to any set mask ignoring case, including user-typed spellings. A mask shared
        /// by two sets is removed for both, so the other box clears on refresh. RefreshUI runs only
        /// if something changed.
        /// </summary>
        private void ApplySet(List<string> set, bool include)
        {
            if (set == null)
                return;

            bool changed = false;

            if (include)
            {
                foreach (var m in set)
                {
                    bool exists = _working.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase));
                    if (!exists)
                    {
                        _working.Add(m);
                        changed = true;
                    }
                }
            }
            else
            {
                changed = _working.RemoveAll(m => set.Any(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase))) > 0;
            }

            if (changed)
                RefreshUI();
        }

        private void BtnAdd_Click(object sender, EventArgs e)
        {
            using (var dlg = new InputDialog("Новая маска", "Введите маску (например, *.tmp или Library):", ""))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;

                // The input is trimmed. An empty result is ignored, and a mask already present in
                // any letter case is rejected.
                string mask = (dlg.InputText ?? "").Trim();
                if (string.IsNullOrEmpty(mask))
                    return;

                var existing = _working.Any(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase));
                if (existing)
                {
                    MessageBox.Show("Такая маска уже есть в списке.", "Информация",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                _working.Add(mask);
                RefreshUI();
            }
        }

        private void BtnEdit_Click(object sender, EventArgs e)
        {
            if (listMasks.SelectedItems.Count == 0)
                return;
            // Starts in-place editing of the selected row; the new text arrives in
            // ListMasks_AfterLabelEdit.
            listMasks.SelectedItems[0].BeginEdit();
        }

        private void ListMasks_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            // Label is null when the edit is cancelled, and nothing changes then.
            if (e.Label == null)
                return;

            string newMask = e.Label.Trim();
            if (string.IsNullOrEmpty(newMask))
            {
                e.CancelEdit = true;
                return;
            }

            string existing = listMasks.Items[e.Item].Text;
            if (string.Equals(existing, newMask, StringComparison.Ordinal))
                return;

            // Entries equal to the old mask are excluded from this check, so a case-only change
            // such as "*.TMP" to "*.tmp" passes and replaces the entry.
            bool dup = _working.Any(m => !string.Equals(m, existing, StringComparison.OrdinalIgnoreCase)
                                        && string.Equals(m, newMask, StringComparison.OrdinalIgnoreCase));
            if (dup)
            {
                MessageBox.Show("Такая маска уже есть в списке.", "Информация",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.CancelEdit = true;
                return;
            }

            // Looked up by text, because the row index e.Item does not index _working.
            int idx = _working.FindIndex(m => string.Equals(m, existing, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _working[idx] = newMask;

            RefreshUI();
            // The rebuilt list already shows the new mask in its sorted place; letting the edit
            // through would write the label into whatever row now stands at the old index.
            e.CancelEdit = true;
        }

        private void BtnRemove_Click(object sender, EventArgs e)
        {
            if (listMasks.SelectedItems.Count == 0)
                return;

            string mask = listMasks.SelectedItems[0].Text;
            var result = MessageBox.Show(
                "Удалить маску \"" + mask + "\"?",
                "Подтверждение",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            // Every entry matching ignoring case is removed, not only the selected spelling.
            _working.RemoveAll(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase));
            RefreshUI();
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            if (_targetPair != null)
            {
                // Для пары: просто опустошаем список — будет применяться только глобальная часть
                var ok = MessageBox.Show(
                    "Очистить локальные маски пары?\n\nПара будет использовать только глобальные маски,\nобщие для всех пар.",
                    "Очистка",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (ok != DialogResult.Yes)
                    return;
                _working.Clear();
            }
            else
            {
                var result = MessageBox.Show(
                    "Сбросить список к стандартному набору?\n\nВаши собственные маски будут удалены.",
                    "Сброс",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (result != DialogResult.Yes)
                    return;
                // A global reset keeps only the common default set. Unity and Visual Studio masks
                // go too, and their boxes clear on refresh. Nothing is stored until Save.
                _working.Clear();
                _working.AddRange(ExclusionMatcher.GetDefaultMasks());
            }
            RefreshUI();
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Only here do changes reach the pair or config: the normalized list replaces the old
            // list object rather than being merged into it. DialogResult OK tells the caller a new
            // list was assigned.
            var normalized = Normalize(_working);
            if (_targetPair != null)
            {
                _targetPair.Exclusions = normalized;
                Logger.LogInfo("Исключения пары \"" + _targetPair.SourcePath + "\" обновлены, масок: " + normalized.Count);
            }
            else
            {
                _config.Exclusions = normalized;
                Logger.LogInfo("Глобальные исключения обновлены, масок: " + normalized.Count);
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        // Определяет вид маски для отображения в списке.
        private static string ClassifyMask(string mask)
        {
            // Wildcards are checked first: "*.tmp" counts as a pattern, "Thumbs.db" as a file and
            // "Library" as a folder. A folder name containing a dot would show as a file. The
            // result only fills the Type column.
            if (mask.IndexOf('*') >= 0 || mask.IndexOf('?') >= 0)
                return "шаблон";
            if (mask.IndexOf('.') >= 0)
                return "файл";
            return "папка";
        }

        // Подсказывает, из какого набора маска, если точно такая же строка есть в известном наборе.
        private static string ClassifySource(string mask)
        {
            if (mask == null)
                return "";

            // The first set containing the mask wins, checked in the order common, Unity, Visual
            // Studio. Any other mask is user-defined.
            if (ExclusionMatcher.GetDefaultMasks().Any(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase)))
                return "Общие";
            if (ExclusionMatcher.GetUnityMasks().Any(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase)))
                return "Unity";
            if (ExclusionMatcher.GetVsMasks().Any(m => string.Equals(m, mask, StringComparison.OrdinalIgnoreCase)))
                return "Visual Studio";
            return "Пользовательская";
        }
    }
}
