/*
 * Lets the user configure and run removal of _deleted_ folders under a caller-supplied list of
 * root paths. On open, settings flow from the SyncConfig into the checkbox and day counter. They
 * flow back only through Save, which writes the config to _configPath and closes the dialog with
 * OK. Both cleanup buttons follow the same sequence: preview, stop if nothing qualifies, confirm,
 * clean, stamp LastDeletedCleanup, then report counts. Neither cleanup button closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OneWaySync
{
    /// <summary>
    /// Диалог для очистки папок _deleted_* во всех отслеживаемых путях.
    /// Включает настройку автоочистки при запуске программы.
    /// </summary>
    public class DeletedCleanupDialog : Form
    {
        /// <summary>
        /// These controls are created in InitializeComponent and read by LoadSettings, SaveSettings
        /// and UpdateInfo, so those methods may run only after it.
        /// </summary>
        private CheckBox chkAuto;
        private NumericUpDown numDays;
        private Label lblInfo;
        private Button btnSave;
        private Button btnCleanByRule;
        private Button btnCleanAll;
        private Button btnCancel;

        /// <summary>
        /// The config whose AutoCleanupDeleted, DeletedRetentionDays and LastDeletedCleanup this
        /// dialog sets. It is written to _configPath by Save and after each completed cleanup.
        /// </summary>
        private readonly SyncConfig _config;
        /// <summary>
        /// Roots passed to every preview and cleanup call. Their count is read only in UpdateInfo,
        /// which runs once at construction, so button state reflects the list as it was then.
        /// </summary>
        private readonly List<string> _roots;
        private readonly string _configPath;

        /// <summary>
        /// The order is required: controls must exist before LoadSettings fills them and before
        /// UpdateInfo sets the button state.
        /// </summary>
        public DeletedCleanupDialog(SyncConfig config, List<string> roots, string configPath)
        {
            _config = config;
            _roots = roots;
            _configPath = configPath;
            InitializeComponent();
            LoadSettings();
            UpdateInfo();
        }

        private void InitializeComponent()
        {
            Text = "\u041E\u0447\u0438\u0441\u0442\u043A\u0430 \u043A\u043E\u0440\u0437\u0438\u043D\u044B";
            Width = 670; Height = 350;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);

            Label lblTitle = new Label
            {
                Text = "\u041F\u0430\u043F\u043A\u0438 _deleted_<\u0434\u0430\u0442\u0430> \u0441\u043E\u0437\u0434\u0430\u044E\u0442\u0441\u044F \u043F\u0440\u0438 \u0443\u0434\u0430\u043B\u0435\u043D\u0438\u0438 \u0434\u0443\u0431\u043B\u0435\u0439\n\u0438 \u0437\u0430\u043D\u0438\u043C\u0430\u044E\u0442 \u043C\u0435\u0441\u0442\u043E, \u043F\u043E\u043A\u0430 \u0438\u0445 \u043D\u0435 \u0443\u0434\u0430\u043B\u0438\u0442\u044C.",
                Left = 15, Top = 12, Width = 580, Height = 40
            };

            chkAuto = new CheckBox
            {
                Text = "\u0410\u0432\u0442\u043E\u043C\u0430\u0442\u0438\u0447\u0435\u0441\u043A\u0438 \u0443\u0434\u0430\u043B\u044F\u0442\u044C \u0441\u0442\u0430\u0440\u044B\u0435 \u043F\u0430\u043F\u043A\u0438 _deleted_ \u043F\u0440\u0438 \u0437\u0430\u043F\u0443\u0441\u043A\u0435 \u043F\u0440\u043E\u0433\u0440\u0430\u043C\u043C\u044B",
                Left = 15, Top = 60, Width = 580, Height = 24
            };

            Label lblDays1 = new Label
            {
                Text = "\u0425\u0440\u0430\u043D\u0438\u0442\u044C:", Left = 35, Top = 95, Width = 60, Height = 22
            };
            numDays = new NumericUpDown
            {
                Left = 100, Top = 93, Width = 70, Height = 22, Minimum = 1, Maximum = 365, Value = 5
            };
            Label lblDays2 = new Label
            {
                Text = "\u0434\u043D\u0435\u0439 (\u0434\u043B\u044F \u0430\u0432\u0442\u043E\u043E\u0447\u0438\u0441\u0442\u043A\u0438 \u0438 \u00AB\u041E\u0447\u0438\u0441\u0442\u0438\u0442\u044C \u043F\u043E \u043F\u0440\u0430\u0432\u0438\u043B\u0443\u00BB)",
                Left = 178, Top = 95, Width = 400, Height = 22
            };

            lblInfo = new Label
            {
                Left = 15, Top = 125, Width = 580, Height = 100,
                ForeColor = SystemColors.GrayText,
            };

            btnSave = new Button
            {
                Text = "\u0421\u043E\u0445\u0440\u0430\u043D\u0438\u0442\u044C", Left = 105, Top = 245, Width = 120, Height = 30,
            };
            btnSave.Click += BtnSave_Click;

            btnCleanByRule = new Button
            {
                Text = "\u041E\u0447\u0438\u0441\u0442\u0438\u0442\u044C \u043F\u043E \u043F\u0440\u0430\u0432\u0438\u043B\u0443", Left = 235, Top = 245, Width = 160, Height = 30,
            };
            btnCleanByRule.Click += BtnCleanByRule_Click;

            btnCleanAll = new Button
            {
                Text = "\u041E\u0447\u0438\u0441\u0442\u0438\u0442\u044C \u0432\u0441\u0451", Left = 405, Top = 245, Width = 120, Height = 30,
            };
            btnCleanAll.Click += BtnCleanAll_Click;

            btnCancel = new Button
            {
                Text = "\u041E\u0442\u043C\u0435\u043D\u0430", Left = 535, Top = 245, Width = 70, Height = 30,
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { lblTitle, chkAuto, lblDays1, numDays, lblDays2, lblInfo,
                btnSave, btnCleanByRule, btnCleanAll, btnCancel });
            AcceptButton = btnSave;
            CancelButton = btnCancel;
        }

        private void LoadSettings()
        {
            chkAuto.Checked = _config.AutoCleanupDeleted;
            // NumericUpDown rejects a Value outside its 1..365 range with an exception, so the
            // stored days are mapped into range first. For example, 0 or a negative number becomes
            // 5, 400 becomes 365, and 30 stays 30.
            numDays.Value = Math.Min(_config.DeletedRetentionDays < 1 ? 5 : _config.DeletedRetentionDays, 365);
        }

        /// <summary>
        /// Copies control state into _config without writing it to disk. Only BtnSave_Click calls
        /// this, so the cleanup buttons save the config without the checkbox and day changes.
        /// </summary>
        private void SaveSettings()
        {
            _config.AutoCleanupDeleted = chkAuto.Checked;
            _config.DeletedRetentionDays = (int)numDays.Value;
        }

        /// <summary>
        /// With no roots there is nothing to search, so only Save stays usable. Otherwise all three
        /// action buttons are enabled, and the label shows the root count followed by a legend of
        /// the buttons.
        /// </summary>
        private void UpdateInfo()
        {
            if (_roots.Count == 0)
            {
                lblInfo.Text = "\u041D\u0435\u0442 \u0438\u0437\u0432\u0435\u0441\u0442\u043D\u044B\u0445 \u043F\u0430\u043F\u043E\u043A \u0434\u043B\u044F \u043E\u0447\u0438\u0441\u0442\u043A\u0438.\n\u0414\u043E\u0431\u0430\u0432\u044C\u0442\u0435 \u043F\u0430\u0440\u044B \u0441\u0438\u043D\u0445\u0440\u043E\u043D\u0438\u0437\u0430\u0446\u0438\u0438 \u0438\u043B\u0438 \u043E\u0442\u0441\u043B\u0435\u0436\u0438\u0432\u0430\u0435\u043C\u044B\u0435 \u0444\u0430\u0439\u043B\u044B.";
                btnSave.Enabled = true;
                btnCleanByRule.Enabled = false;
                btnCleanAll.Enabled = false;
                return;
            }
            btnSave.Enabled = true;
            btnCleanByRule.Enabled = true;
            btnCleanAll.Enabled = true;
            lblInfo.Text = "\u041F\u0430\u043F\u043E\u043A \u0434\u043B\u044F \u043F\u043E\u0438\u0441\u043A\u0430: " + _roots.Count + "\n" +
                "\u00AB\u0421\u043E\u0445\u0440\u0430\u043D\u0438\u0442\u044C\u00BB \u2014 \u0417\u0430\u043F\u0443\u0441\u043A\u0430\u0435\u0442 \u043F\u0440\u0430\u0432\u0438\u043B\u043E,\n" +
                "\u043E\u0447\u0438\u0441\u043A\u0430 \u0431\u0443\u0434\u0435\u0442 \u0430\u0432\u0442\u043E\u043C\u0430\u0442\u0438\u0447\u0435\u0441\u043A\u0438 \u043F\u043E\u0432\u0442\u043E\u0440\u044F\u0442\u0441\u044F \u0447\u0435\u0440\u0435\u0437 \u0432\u044B\u0431\u0440\u0430\u043D\u043D\u044B\u0439 \u043F\u0435\u0440\u0438\u043E\u0434 \u0432\u0440\u0435\u043C\u0435\u043D\u0438\n" +
                "\u00AB\u041E\u0447\u0438\u0441\u0442\u0438\u0442\u044C \u043F\u043E \u043F\u0440\u0430\u0432\u0438\u043B\u0443\u00BB \u2014 \u0420\u0430\u0437\u043E\u0432\u043E \u0443\u0434\u0430\u043B\u0438\u0442 \u043F\u0430\u043F\u043A\u0438 \u0441\u0442\u0430\u0440\u0448\u0435 \u0443\u043A\u0430\u0437\u0430\u043D\u043D\u043E\u0433\u043E \u0441\u0440\u043E\u043A\u0430.\n" +
                "\u00AB\u041E\u0447\u0438\u0441\u0442\u0438\u0442\u044C \u0432\u0441\u0451\u00BB \u2014 \u0423\u0434\u0430\u043B\u0438\u0442 \u0432\u0441\u0435 \u043D\u0430\u0439\u0434\u0435\u043D\u043D\u044B\u0435 \u043F\u0430\u043F\u043A\u0438, \u0432\u043A\u043B\u044E\u0447\u0430\u044F \u0441\u0432\u0435\u0436\u0438\u0435.";
        }

        /// <summary>
        /// A failed save is logged and shown, and the dialog stays open.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Settings are copied into _config before the write, so after a failed save the
            // in-memory config already holds the new values.
            SaveSettings();
            try { _config.Save(_configPath); }
            catch (Exception ex)
            {
                Logger.LogError("\u041D\u0435 \u0443\u0434\u0430\u043B\u043E\u0441\u044C \u0441\u043E\u0445\u0440\u0430\u043D\u0438\u0442\u044C \u043A\u043E\u043D\u0444\u0438\u0433", ex);
                MessageBox.Show("\u041E\u0448\u0438\u0431\u043A\u0430: " + ex.Message, "\u041E\u0448\u0438\u0431\u043A\u0430", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Logger.LogInfo("\u041D\u0430\u0441\u0442\u0440\u043E\u0439\u043A\u0438 \u043E\u0447\u0438\u0441\u0442\u043A\u0438 \u043A\u043E\u0440\u0437\u0438\u043D\u044B \u0441\u043E\u0445\u0440\u0430\u043D\u0435\u043D\u044B: \u0430\u0432\u0442\u043E=" +
                (_config.AutoCleanupDeleted ? "\u0432\u043A\u043B" : "\u0432\u044B\u043A\u043B") + ", \u0434\u043D\u0435\u0439=" + _config.DeletedRetentionDays);
            // Setting DialogResult and then closing ends a modal ShowDialog with OK for the
            // caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void BtnCleanByRule_Click(object sender, EventArgs e)
        {
            // Uses the spinner's current value, not the saved retention, so an unsaved period
            // takes effect here.
            int days = (int)numDays.Value;

            // Сначала — статистика "что будет удалено" без фактического удаления.
            DeletedFolderCleaner.CleanupResult preview, result;
            try
            {
                // Preview computes what Clean would remove for the same roots and days without
                // deleting anything. FoldersDeleted holds that would-be count, and FoldersFound is
                // shown when nothing qualifies.
                preview = DeletedFolderCleaner.Preview(_roots, days);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка предпросмотра очистки _deleted_", ex);
                MessageBox.Show("\u041E\u0448\u0438\u0431\u043A\u0430: " + ex.Message, "\u041E\u0448\u0438\u0431\u043A\u0430", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Nothing is old enough, so report and stop before any confirmation, deletion or
            // config write.
            if (preview.FoldersDeleted == 0)
            {
                MessageBox.Show(
                    "\u041D\u0435\u0442 \u043F\u0430\u043F\u043E\u043A _deleted_, \u0441\u0442\u0430\u0440\u0448\u0435 " + days + " \u0434\u043D\u0435\u0439.\n\n" +
                    "\u041D\u0430\u0439\u0434\u0435\u043D\u043E \u0432\u0441\u0435\u0433\u043E \u043F\u0430\u043F\u043E\u043A: " + preview.FoldersFound + ".",
                    "\u041E\u0447\u0438\u0441\u0442\u043A\u0430 \u043F\u043E \u043F\u0440\u0430\u0432\u0438\u043B\u0443", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only an explicit Yes proceeds; No or closing the box returns without deleting. Here
            // Yes is the default button, unlike both prompts in BtnCleanAll_Click, which default
            // to No.
            if (MessageBox.Show(
                "\u0411\u0443\u0434\u0435\u0442 \u0443\u0434\u0430\u043B\u0435\u043D\u043E \u043F\u0430\u043F\u043E\u043A: " + preview.FoldersDeleted + "\n" +
                "\u041E\u0441\u0432\u043E\u0431\u043E\u0434\u0438\u0442\u0441\u044F \u043C\u0435\u0441\u0442\u0430: " + FormatSize(preview.BytesFreed) + "\n\n" +
                "\u0423\u0434\u0430\u043B\u044F\u044E\u0442\u0441\u044F \u043F\u0430\u043F\u043A\u0438 \u0441\u0442\u0430\u0440\u0448\u0435 " + days + " \u0434\u043D\u0435\u0439.\n" +
                "\u0421\u043E\u0434\u0435\u0440\u0436\u0438\u043C\u043E\u0435 \u0431\u0443\u0434\u0435\u0442 \u0443\u0434\u0430\u043B\u0435\u043D\u043E \u0431\u0435\u0437\u0432\u043E\u0437\u0432\u0440\u0430\u0442\u043D\u043E.\n\n" +
                "\u041F\u0440\u043E\u0434\u043E\u043B\u0436\u0438\u0442\u044C?",
                "\u041F\u043E\u0434\u0442\u0432\u0435\u0440\u0436\u0434\u0435\u043D\u0438\u0435",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Clean is called on its own after confirmation, and the summary below uses its
                // result, not the preview's numbers.
                result = DeletedFolderCleaner.Clean(_roots, days);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка очистки _deleted_", ex);
                MessageBox.Show("\u041E\u0448\u0438\u0431\u043A\u0430: " + ex.Message, "\u041E\u0448\u0438\u0431\u043A\u0430", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The timestamp is set only after Clean returns. A failed save here is ignored so the
            // summary still appears, and the new timestamp then lives only in memory.
            _config.LastDeletedCleanup = DateTime.Now;
            try { _config.Save(_configPath); } catch { }

            string msg = "\u041E\u0447\u0438\u0441\u0442\u043A\u0430 \u0437\u0430\u0432\u0435\u0440\u0448\u0435\u043D\u0430.\n\n" +
                "\u0423\u0434\u0430\u043B\u0435\u043D\u043E \u043F\u0430\u043F\u043E\u043A: " + result.FoldersDeleted + "\n" +
                "\u041E\u0441\u0432\u043E\u0431\u043E\u0436\u0434\u0435\u043D\u043E: " + FormatSize(result.BytesFreed);
            // The error count is appended only when nonzero, with a pointer to the log file.
            if (result.Errors > 0)
                msg += "\n\n\u041E\u0448\u0438\u0431\u043E\u043A: " + result.Errors + "\n\u041F\u043E\u0434\u0440\u043E\u0431\u043D\u043E\u0441\u0442\u0438 \u0432 sync_errors.log";
            MessageBox.Show(msg, "\u0413\u043E\u0442\u043E\u0432\u043E", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Logger.LogInfo("Очистка по правилу: удалено=" + result.FoldersDeleted +
                ", освобождено=" + result.BytesFreed + " байт, ошибок=" + result.Errors);
        }

        /// <summary>
        /// Follows the same flow as the rule-based cleanup, but with no age limit and two
        /// confirmations instead of one.
        /// </summary>
        private void BtnCleanAll_Click(object sender, EventArgs e)
        {
            DeletedFolderCleaner.CleanupResult preview, result;
            try
            {
                // PreviewAll counts every _deleted_ folder under the roots without deleting. A
                // zero count stops the flow below before any prompt.
                preview = DeletedFolderCleaner.PreviewAll(_roots);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка предпросмотра полной очистки", ex);
                MessageBox.Show("\u041E\u0448\u0438\u0431\u043A\u0430: " + ex.Message, "\u041E\u0448\u0438\u0431\u043A\u0430", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (preview.FoldersDeleted == 0)
            {
                MessageBox.Show(
                    "\u041F\u0430\u043F\u043E\u043A _deleted_ \u043D\u0435 \u043D\u0430\u0439\u0434\u0435\u043D\u043E.",
                    "\u041E\u0447\u0438\u0441\u0442\u043A\u0430 \u0432\u0441\u0451", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Button2 as the default means pressing Enter answers No, so confirming requires
            // choosing Yes on purpose.
            if (MessageBox.Show(
                "\u0411\u0423\u0414\u0415\u0422 \u0423\u0414\u0410\u041B\u0415\u041D\u041E \u0412\u0421\u0401:\n\n" +
                "\u041F\u0430\u043F\u043E\u043A: " + preview.FoldersDeleted + "\n" +
                "\u041E\u0441\u0432\u043E\u0431\u043E\u0434\u0438\u0442\u0441\u044F: " + FormatSize(preview.BytesFreed) + "\n\n" +
                "\u0412\u041D\u0418\u041C\u0410\u041D\u0418\u0415: \u0443\u0434\u0430\u043B\u044F\u044E\u0442\u0441\u044F \u0412\u0421\u0415 \u043F\u0430\u043F\u043A\u0438 _deleted_, " +
                "\u0432\u043A\u043B\u044E\u0447\u0430\u044F \u0441\u0435\u0433\u043E\u0434\u043D\u044F\u0448\u043D\u0438\u0435.\n" +
                "\u0412\u043E\u0441\u0441\u0442\u0430\u043D\u043E\u0432\u0438\u0442\u044C \u0441\u043E\u0434\u0435\u0440\u0436\u0438\u043C\u043E\u0435 \u0431\u0443\u0434\u0435\u0442 \u041D\u0415\u0412\u041E\u0417\u041C\u041E\u0416\u041D\u041E.\n\n" +
                "\u0412\u044B \u0443\u0432\u0435\u0440\u0435\u043D\u044B?",
                "\u041F\u043E\u043B\u043D\u0430\u044F \u043E\u0447\u0438\u0441\u0442\u043A\u0430 \u043A\u043E\u0440\u0437\u0438\u043D\u044B",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // Второе подтверждение
            if (MessageBox.Show(
                "\u041F\u043E\u0441\u043B\u0435\u0434\u043D\u0435\u0435 \u043F\u043E\u0434\u0442\u0432\u0435\u0440\u0436\u0434\u0435\u043D\u0438\u0435.\n\n" +
                "\u0412\u0441\u0435 \u043F\u0430\u043F\u043A\u0438 _deleted_ \u0431\u0443\u0434\u0443\u0442 \u0443\u0434\u0430\u043B\u0435\u043D\u044B \u0441 \u0434\u0438\u0441\u043A\u0430 \u0431\u0435\u0437\u0432\u043E\u0437\u0432\u0440\u0430\u0442\u043D\u043E.\n\n" +
                "\u041F\u0440\u043E\u0434\u043E\u043B\u0436\u0438\u0442\u044C?",
                "\u041F\u043E\u0434\u0442\u0432\u0435\u0440\u0436\u0434\u0435\u043D\u0438\u0435",
                MessageBoxButtons.YesNo, MessageBoxIcon.Stop,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Runs only after both prompts return Yes. An exception is logged and shown, and
                // it also skips the timestamp and config write below.
                result = DeletedFolderCleaner.CleanAll(_roots);
            }
            catch (Exception ex)
            {
                Logger.LogError("Ошибка полной очистки", ex);
                MessageBox.Show("\u041E\u0448\u0438\u0431\u043A\u0430: " + ex.Message, "\u041E\u0448\u0438\u0431\u043A\u0430", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // As in the rule-based path, a failed save is swallowed so the completion message is
            // still shown.
            _config.LastDeletedCleanup = DateTime.Now;
            try { _config.Save(_configPath); } catch { }

            string msg = "\u041F\u043E\u043B\u043D\u0430\u044F \u043E\u0447\u0438\u0441\u0442\u043A\u0430 \u0437\u0430\u0432\u0435\u0440\u0448\u0435\u043D\u0430.\n\n" +
                "\u0423\u0434\u0430\u043B\u0435\u043D\u043E \u043F\u0430\u043F\u043E\u043A: " + result.FoldersDeleted + "\n" +
                "\u041E\u0441\u0432\u043E\u0431\u043E\u0436\u0434\u0435\u043D\u043E: " + FormatSize(result.BytesFreed);
            if (result.Errors > 0)
                msg += "\n\n\u041E\u0448\u0438\u0431\u043E\u043A: " + result.Errors + "\n\u041F\u043E\u0434\u0440\u043E\u0431\u043D\u043E\u0441\u0442\u0438 \u0432 sync_errors.log";
            MessageBox.Show(msg, "\u0413\u043E\u0442\u043E\u0432\u043E", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Logger.LogInfo("Полная очистка _deleted_: удалено=" + result.FoldersDeleted +
                ", освобождено=" + result.BytesFreed + " байт, ошибок=" + result.Errors);
        }

        /// <summary>
        /// Turns a byte count into a short human-readable size for the confirmation and summary
        /// messages.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] units = { "\u0411", "\u041A\u0411", "\u041C\u0411", "\u0413\u0411", "\u0422\u0411" };
            double d = bytes;
            int i = 0;
            // Divides by 1024 until the value drops below 1024 or the last unit is reached. For
            // example, 1536 becomes 1.5 with the second unit, 1048576 becomes 1 with the third,
            // and 0 stays 0 with the first. A negative count never divides and stays in the first
            // unit.
            while (d >= 1024 && i < units.Length - 1) { d /= 1024; i++; }
            // The "0.##" format keeps at most two decimals and drops trailing zeros, so 1500 bytes
            // gives 1.46. The decimal separator follows the current culture.
            return d.ToString("0.##") + " " + units[i];
        }
    }
}
