/*
 * Shows a dialog that creates or edits one SIP_Recorder.User and writes the result into a list
 * owned by the caller. The constructor picks the mode. With a user it works on a Clone of that
 * user and remembers the user's index in the list. With null it builds a new user with a fresh
 * Guid. Every input control is data-bound to that working object. Apply then appends the new user
 * or stores a further Clone at the remembered index, and Cancel closes without changing the list.
 * Two permission checkboxes take their Enabled state from checkboxes on the main form, and the
 * day-off lists show day names from the configured culture.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;

namespace RecIt
{
    public partial class UserForm : Form
    {
        #region Fields
        /// <summary>
        /// Main form: supplies settings, the language dictionary, SetUpLanguageRecursive and the
        /// main-form checkboxes that gate two permissions here.
        /// </summary>
        MainForm mf;

        // Список редактируемых пользователей
        List<SIP_Recorder.User> proxyUserList;
        // Копия модифицируемого пользователя на случай отмены модификации
        SIP_Recorder.User userCopy;
        // Текущий пользователь, с которым производятся манипуляции
        SIP_Recorder.User userInProgress;
        // Индекс текущего пользователя в proxyUserList
        int userIdx;

        /// <summary>
        /// Controls created and laid out by InitializeComponent in the designer part of this
        /// partial class.
        /// </summary>
        private Label lblUserFrom;
        private Label lblUserLogin;
        private TextBox txbxUserLogin;
        private Label lblUserPsw;
        private TextBox txbxUserPsw;
        private Label lblUserMobile1;
        private TextBox txbxUserMobile1;
        private Label lblUserMobile2;
        private TextBox txbxUserMobile2;
        private GroupBox grpUserSendMail;
        private GroupBox grpUserByCidOrDialed;
        private RichTextBox rtbxUserDialed;
        private RichTextBox rtbxUserCallerID;
        private GroupBox grpUserByExt;
        private RichTextBox rtbxUserExtNames;
        private RichTextBox rtbxUserExts;
        private Label lblUserTo;
        private Label lblUserEmail1;
        private TextBox txbxUserEmail1;
        private Label lblUserEmail2;
        private TextBox txbxUserEmail2;
        private Label lblUserEmail3;
        private TextBox txbxUserEmail3;
        private CheckBox chbxUserGetRecord;
        private GroupBox grpUserPermissions;
        private CheckBox chbxUserGetSms;
        private CheckBox chbxUserGetNotificaions;
        private CheckBox checkBox6;
        private CheckBox chbxUserEditConfig;
        private CheckBox chbxUserEditUsers;
        private CheckBox chbxUserBrowseRecords;
        private CheckBox chbxUserListenChannels;
        private Label lblUserName;
        private TextBox txbxUserName;
        private Button btnApply;
        private Button btnCancel;
        private DateTimePicker dtpUserTo;
        private DateTimePicker dtpUserFrom;
        private CheckBox chbxUserGetAnythingElse;
        /// <summary>
        /// True only when the constructor received a null user; btnApply_Click uses it to choose
        /// between appending and replacing.
        /// </summary>
        private bool addNewUserMode { get; set; }
        #endregion Fields

        #region Initialisation
        /// <summary>
        /// user is null to create a new user; otherwise it must be an element of proxyUserList,
        /// since its index is looked up there and reused on Apply.
        /// </summary>
        public UserForm(MainForm mf, SIP_Recorder.User user, List<SIP_Recorder.User> proxyUserList)
        {
            this.mf = mf;
            this.proxyUserList = proxyUserList;

            // Must run before anything below, because every control used afterwards is created
            // here.
            this.InitializeComponent();

            // Если пользователь не создается
            if (user != null)
            {
                // Его копия на случай отмены
                userCopy = user;
                // Редактируемый пользователь - клон
                userInProgress = (SIP_Recorder.User)userCopy.Clone();
                // Индекс пользователя в списке
                userIdx = proxyUserList.IndexOf(user);
            }
            // Если решили создать нового
            else
            {
                // Создаем пустого пользователя
                userInProgress = new SIP_Recorder.User();
                // A new user gets its identity at once, so the object added on Apply already has a
                // unique ID.
                userInProgress._userID = Guid.NewGuid();
                // Новый режим
                addNewUserMode = true;
            }
            // Управляем отображением информации
            grpUserByExt.Enabled = chbxUserGetRecord.Enabled & chbxUserGetRecord.Checked;
            // Bindings are not attached yet, so this reads the checkbox's designer state;
            // chbxUserGetRecord_CheckedChanged updates both groups later.
            grpUserByCidOrDialed.Enabled = chbxUserGetRecord.Enabled & chbxUserGetRecord.Checked;

            // Параметры локали
            CultureInfo cultureInfo;
            // The bare catch also covers a null locale, where ToUpper throws, and any name
            // CultureInfo rejects.
            try
            {
                // Builds a culture name from the two-letter setting, e.g. "de" becomes "de-DE".
                cultureInfo = new CultureInfo(mf.settings.locale + "-" + mf.settings.locale.ToUpper());
            }
            catch
            {
                // Дефаултный английский если не нашли культуры
                cultureInfo = new CultureInfo("en-US");
            }

            #region Запонение комбобоксов днями и только выбранными днями
            // DayNames holds seven names starting with Sunday, so a combo index equals the
            // DayOfWeek value (0 = Sunday, 6 = Saturday).
            cmbxDayOff1.DataSource = cultureInfo.DateTimeFormat.DayNames;
            cmbxDayOff2.DataSource = cultureInfo.DateTimeFormat.DayNames;
            // The day-off lists are usable only while "Do not send at days off" is checked.
            cmbxDayOff1.DataBindings.Add("Enabled", chbxUserDontSendAdDaysOff, "Checked");
            cmbxDayOff2.DataBindings.Add("Enabled", chbxUserDontSendAdDaysOff, "Checked");
            // Bound after DataSource is set, so the stored index points into a filled list.
            cmbxDayOff1.DataBindings.Add("SelectedIndex", userInProgress, "_dayOff1");
            cmbxDayOff2.DataBindings.Add("SelectedIndex", userInProgress, "_dayOff2");
            #endregion

            #region Параметры связанные с языком
            // Настройка языка - сначала английский
            ControlsDic.ControlsDic cAdd = new ControlsDic.ControlsDic("en", AppDomain.CurrentDomain.BaseDirectory);
            //Дефаултный английский
            mf.laDic.SetCurrentDic("en");
            // First pass applies English text to all controls of this form.
            mf.SetUpLanguageRecursive(this.Controls, cAdd);
            // Теперь как в настройках
            mf.laDic.SetCurrentDic(mf.locale);
            // Second pass uses mf.locale (not mf.settings.locale) with the same ControlsDic
            // instance.
            mf.SetUpLanguageRecursive(this.Controls, cAdd);
            #endregion

            // Runs last, after the culture and language setup.
            BindControlsToUser();
        }

        /// <summary>
        /// Привязка компонентов формы к окончному пользователю
        /// </summary>
        void BindControlsToUser()
        {
            // Two-way bindings: edits in the text boxes go into userInProgress, not into
            // proxyUserList.
            txbxUserName.DataBindings.Add("text", userInProgress, "Name");
            txbxUserLogin.DataBindings.Add("text", userInProgress, "Login");
            txbxUserPsw.DataBindings.Add("text", userInProgress, "Password");
            txbxUserMobile1.DataBindings.Add("text", userInProgress, "Mobile1");
            txbxUserMobile2.DataBindings.Add("text", userInProgress, "Mobile2");
            txbxUserEmail1.DataBindings.Add("text", userInProgress, "Email1");
            txbxUserEmail2.DataBindings.Add("text", userInProgress, "Email2");
            txbxUserEmail3.DataBindings.Add("text", userInProgress, "Email3");

            // Связывается со сзначением параметра в мэйнформ
            chbxUserGetRecord.DataBindings.Add("enabled", mf.usersUI.usersUiControls.chbxSendRecords, "checked");
            // Enabled follows the main form's send-records checkbox, while Checked holds this
            // user's own choice.
            chbxUserGetRecord.DataBindings.Add("Checked", userInProgress, "GetEmailRecords");
            // Привязки параметров пермишенов для пользователя
            chbxUserListenChannels.DataBindings.Add("Checked", userInProgress, "_ListenOnLine");
            chbxUserEditUsers.DataBindings.Add("Checked", userInProgress, "_AddUser");
            chbxUserEditConfig.DataBindings.Add("Checked", userInProgress, "_EditConfig");
            chbxUserBrowseRecords.DataBindings.Add("Checked", userInProgress, "_BrowseRecords");

            // Связывается со сзначением параметра в мэйнформ
            chbxUserGetNotificaions.DataBindings.Add("enabled", mf.usersUI.usersUiControls.chbxSendNotifications, "checked",
                false, DataSourceUpdateMode.Never);
            // Unlike the enabled binding just above, which uses DataSourceUpdateMode.Never so this
            // form never writes into the main form's checkbox, Checked is bound two-way to the
            // user being edited.
            chbxUserGetNotificaions.DataBindings.Add("Checked", userInProgress, "GetEmailNotifications");
            chbxUserGetSms.DataBindings.Add("Checked", userInProgress, "_GetSMS");

            // Привязка времен фильтрации
            chbxUserDontSendAdDaysOff.DataBindings.Add("Checked", userInProgress, "DoNotSendAtDaysOff");
            // The pickers show only HH:mm, so a user edits just the time part of these values.
            dtpUserFrom.DataBindings.Add("Value", userInProgress, "_starttime");
            dtpUserTo.DataBindings.Add("Value", userInProgress, "_endtime");
            // The four rich text boxes edit list-type settings through string properties of the
            // user.
            rtbxUserExts.DataBindings.Add("Text", userInProgress, "_ExtAsString");
            rtbxUserExtNames.DataBindings.Add("Text", userInProgress, "_ExtNamesAsString");
            rtbxUserCallerID.DataBindings.Add("Text", userInProgress, "_CidAsString");
            rtbxUserDialed.DataBindings.Add("Text", userInProgress, "_DialedAsString");
        }
        #endregion

        #region User's event handlers

        /// <summary>
        /// Обработчик нажатия на кнопку "Принять"
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            // In new mode the working object itself is appended; in edit mode a Clone goes to
            // userIdx, which throws if IndexOf returned -1.
            if (addNewUserMode)
            {
                // Добавляем нового в список редактирования
                proxyUserList.Add(userInProgress);
            }
            else
            {
                // Замещаем модифицированного за место того с которым проводились манипуляции
                proxyUserList[userIdx] = (SIP_Recorder.User)userInProgress.Clone();
            }
            // The caller sees the result only through proxyUserList; the form reports no dialog
            // result.
            this.Close();
        }

        /// <summary>
        /// Обработчик изменения состояния отправки аудио
        /// </summary>
        private void chbxUserGetRecord_CheckedChanged(object sender, EventArgs e)
        {
            // Both filter groups are active only when the user may get audio files and the main
            // form allows sending them.
            grpUserByExt.Enabled = chbxUserGetRecord.Enabled & chbxUserGetRecord.Checked;
            grpUserByCidOrDialed.Enabled = chbxUserGetRecord.Enabled & chbxUserGetRecord.Checked;
        }

        /// <summary>
        /// Закрытие формы
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Leaves proxyUserList unchanged; the working object is dropped with the form.
            Close();
        }
        #endregion // User's event handlers
    }
    }
