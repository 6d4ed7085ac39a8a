#region UsedNamespaces

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using CommonDataAndTypes;
using System.IO;
using System.Text.RegularExpressions;

#endregion

namespace RecIt
{
    /// <summary>
    /// Класс для работы с данными о соответствии ШПД IP-телефонов и их MAC-адресов
    /// </summary>
    public class MgcpToMacControl : IDisposable
    {
        /// <summary>
        /// Кнопка для загрузки из CSV-файла в DataGerView
        /// </summary>
        public Button btnImportFromCsv;
        /// <summary>
        /// Кнопка для добавления строки в DataGridView
        /// </summary>
        public Button btnAddPhoneBinding;
        /// <summary>
        /// Кнопка для удаления строки из DataGridView
        /// </summary>
		public Button btnRemovePhoneBinding;
        /// <summary>
        /// DataGridView для отображения соответствия номера ШПД и MAC-адреса IP-телефонов
        /// </summary>
        public DataGridView dgvMgcpBindings;
        /// <summary>
        /// Ссылка на объект "Главная форма"
        /// </summary>
        private MainForm mf;


        /// <summary>
        /// Параметрок конструктор MgcpToMacControl
        /// </summary>
        /// <param name="ownerGroupBox">группа контролов, в которую вставить управляющие элементы</param>
        /// <param name="mf">ссылка на объект "Главная форма"</param>
        public MgcpToMacControl(GroupBox ownerGroupBox, MainForm mf)
        {
            // Makes relative paths opened later resolve against the application folder. This
            // changes the current directory for the whole process, not just this panel.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        	
            this.mf = mf;

			btnImportFromCsv = new Button();
			btnImportFromCsv.Size = new Size(200, 24); 
			btnImportFromCsv.Location = new Point(20, 20); 
			btnImportFromCsv.BackColor = Color.Gainsboro; 
			btnImportFromCsv.Text = UseDictionary.TextFromDic("importFromCsv", mf.dic.current_dic); 				
			
			btnAddPhoneBinding = new Button();
			btnAddPhoneBinding.Size = new Size(80, 24); 
			// The buttons sit in one row at y = 20, each 20 px right of the previous one: import
			// spans 20–220, add 240–320 and remove 340–420.
			btnAddPhoneBinding.Location = new Point(btnImportFromCsv.Location.X + btnImportFromCsv.Width + 20, 20); 
			btnAddPhoneBinding.Text = UseDictionary.TextFromDic("btnAdd", mf.dic.current_dic);
			btnAddPhoneBinding.BackColor = Color.Gainsboro;
			
			btnRemovePhoneBinding = new Button();
			btnRemovePhoneBinding.Size = new Size(80, 24); 
			btnRemovePhoneBinding.Location = new Point(btnAddPhoneBinding.Location.X + btnAddPhoneBinding.Width + 20, 20); 
			btnRemovePhoneBinding.Text = UseDictionary.TextFromDic("btnDelete", mf.dic.current_dic);
			btnRemovePhoneBinding.BackColor = Color.Gainsboro;
			
			btnImportFromCsv.Click += new EventHandler(btnImportFromCsv_Click);
			btnAddPhoneBinding.Click += new EventHandler(btnAddPhoneBinding_Click);
			btnRemovePhoneBinding.Click += new EventHandler(btnRemovePhoneBinding_Click);

            dgvMgcpBindings = new DataGridView();
			dgvMgcpBindings.ColumnCount = 3; 
			dgvMgcpBindings.Size = new Size(ownerGroupBox.Width - 40, ownerGroupBox.Height - 40); 
			// The grid starts at y = 64, below the 24 px button row.
			dgvMgcpBindings.Location = new Point(10, 64); 
			dgvMgcpBindings.RowHeadersVisible = false; 
			dgvMgcpBindings.AllowUserToAddRows = false; 

			ownerGroupBox.Controls.AddRange(
				new Control[] {													
                                 btnImportFromCsv,
                                 btnAddPhoneBinding,
                                 btnRemovePhoneBinding,
								 dgvMgcpBindings
							   });
			// The grid starts with zero rows. Rows come only from LoadCsv or the add button.
			SetUpColumns(0);

            dgvMgcpBindings.CellValueChanged += DgvMgcpBindings_CellValueChanged;

        }

        #region DgvMgcpBindings_CellValueChanged

        private void DgvMgcpBindings_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for header cells, which must not be used to index Rows.
            if (e.RowIndex >= 0)
            {
                // Detached while writing so that the assignment below does not raise this handler
                // again. It must be reattached on every path.
                dgvMgcpBindings.CellValueChanged -= DgvMgcpBindings_CellValueChanged;
                // Column 2 is normalized whichever cell changed. Example: "00:1A:2B:3C:4D:5E"
                // becomes "001a2b3c4d5e". A value without colons is kept as typed, case included.
                if (dgvMgcpBindings.Rows[e.RowIndex].Cells[2].Value != null && dgvMgcpBindings.Rows[e.RowIndex].Cells[2].Value.ToString().Contains(":"))
                {
                    string st = dgvMgcpBindings.Rows[e.RowIndex].Cells[2].Value.ToString();
                    dgvMgcpBindings.Rows[e.RowIndex].Cells[2].Value = st.Replace(":", "").ToLower();
                }
                dgvMgcpBindings.CellValueChanged += DgvMgcpBindings_CellValueChanged;
            }
        }
        #endregion

        #region btnRemovePhoneBinding_Click

        /// <summary>
        /// Обработчик нажатия на кнопку btn_Remove
        /// </summary>
        /// <param name="sender">ссылка на объект</param>
        /// <param name="e">передаваемые параметры</param>
        private void btnRemovePhoneBinding_Click(object sender, EventArgs e)
		{
			if(dgvMgcpBindings.SelectedCells.Count > 0)
			{
				// Only the row of the first selected cell is removed, even when cells of several
				// rows are selected.
				int select = dgvMgcpBindings.SelectedCells[0].RowIndex;
				// The placeholder row for new input is never removed.
				if(dgvMgcpBindings.Rows[select].IsNewRow == false)
				{
					dgvMgcpBindings.Rows.RemoveAt(select);
					// Keeps column 0 numbered 1..N after the gap.
					ReindexPhonwsRows();
				}
			}
		}
        #endregion

        #region btnAddPhoneBinding_Click

        /// <summary>
        /// Обработчик нажатия на кнопку btn_Add
        /// </summary>
        /// <param name="sender">ссылка на объект</param>
        /// <param name="e">передаваемые параметры</param>
        private void btnAddPhoneBinding_Click(object sender, EventArgs e)
		{
			// Read before the placeholder row is turned on, so with 3 rows the new row gets number
			// 4.
			int index = dgvMgcpBindings.RowCount;
			// With the placeholder row on, Rows[0] exists to clone even when the grid is empty.
			// The placeholder is turned off again once the row is added.
			dgvMgcpBindings.AllowUserToAddRows = true;
			DataGridViewRow Row = (DataGridViewRow)dgvMgcpBindings.Rows[0].Clone();
			Row.Cells[0].Value = index + 1;
			dgvMgcpBindings.Rows.Add(Row);
			dgvMgcpBindings.EndEdit();
			dgvMgcpBindings.NotifyCurrentCellDirty(false);
			dgvMgcpBindings.AllowUserToAddRows = false;
            // Scrolls so the new last row is visible.
            dgvMgcpBindings.FirstDisplayedScrollingRowIndex = dgvMgcpBindings.Rows[dgvMgcpBindings.Rows.Count - 1].Index;

		}
        #endregion

        #region btnImportFromCsv_Click

        /// <summary>
        /// Обработчик нажатия на кнопку btn_Csv
        /// </summary>
        /// <param name="sender">ссылка на объект</param>
        /// <param name="e">передаваемые параметры</param>
        private void btnImportFromCsv_Click(object sender, EventArgs e)
		{
			OpenFileDialog openFileDialog1 = new OpenFileDialog();
			openFileDialog1.Filter = "Csv Files(*.csv)|*.csv";
			
			DialogResult resultOfOpen = openFileDialog1.ShowDialog();
			// Cancelling the dialog leaves the grid unchanged.
			if(resultOfOpen == DialogResult.OK)
				LoadCsv(openFileDialog1.FileName);
		}
        #endregion

        #region SetUpColumns 

        /// <summary>
        /// Метод для установки размера и выравнивания столбцов Datagridview dgvPhoneBindings
        /// </summary>
        /// <param name="boundIPphones">количество привязанных IP-телефонов</param>
        private void SetUpColumns(int boundIPphones) // Установка ширины столбцов датагрида
		{
			#region установка размера и выравнивания столбцов

			// A count of 0 removes every row.
			dgvMgcpBindings.RowCount = boundIPphones;
			dgvMgcpBindings.ColumnCount = 3;

            HeadersText();
			
			for(int i = 0; i < 3; i++)
			{
				dgvMgcpBindings.Columns[i].HeaderCell.Style.WrapMode = DataGridViewTriState.True;
				dgvMgcpBindings.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
				dgvMgcpBindings.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
				// Widths are 40, 130 and 245 px for the row number, extension and MAC columns, 415
				// px in all.
				dgvMgcpBindings.Columns[i].Width = (i == 0 ? 40 : (i == 1 ? 130 : 245));
			}
            #endregion

		}
        #endregion

        #region HeadersText

        /// <summary>
        /// Изменение текста на столбцах
        /// </summary>
        public void HeadersText()
        {
            // Header keys are "mgcpHeaderText0" to "mgcpHeaderText2". A missing key leaves that
            // header blank.
            for(int i = 0; i < 3; i++)
                dgvMgcpBindings.Columns[i].HeaderText = UseDictionary.TextFromDic("mgcpHeaderText" + i.ToString(), mf.dic.current_dic);
        }
        #endregion

        #region ReindexPhonwsRows

        /// <summary>
        /// Метод для переиндексации строк Datagridview dgvPhoneBindings
        /// </summary>
        private void ReindexPhonwsRows()
		{
			for(int i = 0; i < dgvMgcpBindings.RowCount; i++)
				dgvMgcpBindings.Rows[i].Cells[0].Value = i + 1;
		}
        #endregion

        #region LoadCsv
        /// <summary>
        /// Метод для загрузки DataGridView данными из файла .csv
        /// </summary>
        /// <param name="fileName">имя файла</param>
        private void LoadCsv(string fileName)
		{
			// Existing rows are dropped before the file is read, so a read failure leaves the grid
			// empty.
			dgvMgcpBindings.Rows.Clear();
			List<string> settingsFromCsv = new List<string>();
			#region считывание строк из файла и запись в List<string> settingsFromCsv
            using (StreamReader sr = new StreamReader(fileName))
            {
                while (!sr.EndOfStream) // пока не конец файла
                {
                    settingsFromCsv.Add(sr.ReadLine()); // добавляем очередную строку в список
                }
            }
            #endregion
			dgvMgcpBindings.AllowUserToAddRows = true;
            // After Clear only the placeholder row exists, so count starts at 1 and imported rows
            // are numbered 1, 2, 3 and so on.
            int count = dgvMgcpBindings.RowCount;
			try
			{
				for(int i = 0; i < settingsFromCsv.Count; i++)
				{
					// Rows[0] always exists here because the placeholder row is on.
					DataGridViewRow Row = (DataGridViewRow)dgvMgcpBindings.Rows[0].Clone();
					Row.Cells[0].Value = count;
					// Each line needs at least two fields split by MainForm.separator. Field 0 goes to
					// column 1 and field 1 to column 2, and any further fields are ignored. A line
					// without the separator, an empty line included, throws and stops the import; rows
					// added before it stay, and the placeholder row goes.
					Row.Cells[1].Value = settingsFromCsv[i].Split(MainForm.separator)[0];
					Row.Cells[2].Value = settingsFromCsv[i].Split(MainForm.separator)[1];
					dgvMgcpBindings.Rows.Add(Row);
					count++;
				}
			}
			finally
			{
				dgvMgcpBindings.EndEdit();
				dgvMgcpBindings.NotifyCurrentCellDirty(false);
				dgvMgcpBindings.AllowUserToAddRows = false;
			}
		}
        #endregion

        #region SaveCsv
		/// <summary>
		/// Метод для сохранения настроек из DataGridView в файл .csv
		/// </summary>
        /// <param name="fileName">имя файла</param>
		private void SaveCsv(string fileName)
		{
            using (StreamWriter fileStream = new StreamWriter(fileName))
            {
                // Column 0 is not written, because numbering is rebuilt on load. Each line is
                // column 1, ';', column 2, and an empty cell is written empty. The file is
                // overwritten from the start, so a failure midway leaves only the lines written
                // before it.
                for (int j = 0; j < dgvMgcpBindings.RowCount; j++)
                    fileStream.WriteLine(Convert.ToString(dgvMgcpBindings.Rows[j].Cells[1].Value) + ";" + Convert.ToString(dgvMgcpBindings.Rows[j].Cells[2].Value));
            }
		}
         #endregion

        #region ReflectSettingsToScreen

        /// <summary>
		/// Метод для отображения текущих значений соответствий ШПД и MAC
		/// </summary>
		public void ReflectSettingsToScreen()
		{
			// Any failure, such as a missing file or a malformed line, is swallowed. The grid then
			// holds whatever rows were loaded before the failure.
			try
			{
				LoadCsv(MainForm.ipPhponesFileName);
			}
			catch
			{				
			}
		}
        #endregion

        #region ReflectSettingsFromScreen

        /// <summary>
        /// Метод для применения значений соответствий ШПД и MAC
        /// </summary>
		public void ReflectSettingsFromScreen()
		{
			// A save failure is shown, so the user knows the file was not written.
			try
			{
				SaveCsv(MainForm.ipPhponesFileName);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
        #endregion

        #region CheckMacs
        /// <summary>
        /// Метод для проверки правильной записи MAC
        /// </summary>
        /// <returns>true - MAC записаны верно</returns>
        public bool CheckMacs()
		{
            // Accepts exactly 12 characters, each a digit or a lowercase a–f. Uppercase letters
            // and any separator other than the colons stripped on edit fail.
            Regex reg = new Regex(@"^([abcdef]|[\d]){12,12}$");
            for (int i = 0; i < dgvMgcpBindings.RowCount; i++)
            {
                // An empty MAC cell fails too. An empty grid returns true.
                if (!reg.IsMatch(Convert.ToString(dgvMgcpBindings.Rows[i].Cells[2].Value)))
                    return false;
            }
			return true;
		}
        #endregion

        #region IsNeedToRestart
        /// <summary>
        /// Проверка на совпадение текущих параметров и записанных в файле
        /// </summary>
        /// <returns>true - совпадают</returns>
        public bool CompareSettings()
		{
			List<string> settingsFromCsv = new List<string>();
			// Unlike the load and save wrappers, a missing or unreadable file throws to the caller
			// here.
			using (StreamReader sr = new StreamReader(MainForm.ipPhponesFileName))
			{
                while (!sr.EndOfStream) // пока не конец файла
                {
                    settingsFromCsv.Add(sr.ReadLine()); // добавляем очередную строку в список
                }
			}
			// A different row count means the settings differ, without looking at the values.
			if(settingsFromCsv.Count != dgvMgcpBindings.RowCount)
				return false;
			else
			{
				for(int i = 0; i < dgvMgcpBindings.RowCount; i++)
				{
					// Rows are compared in order with the file's lines, as text, so reordered rows
					// count as a change. Every line needs the separator, or the split throws.
					if(dgvMgcpBindings.Rows[i].Cells[2].Value.ToString() != settingsFromCsv[i].Split(MainForm.separator)[1] ||
						dgvMgcpBindings.Rows[i].Cells[1].Value.ToString() != settingsFromCsv[i].Split(MainForm.separator)[0])
						return false;
				}
				return true;
			}
		}
        #endregion

        #region Dispose
        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            // The null check makes repeated calls harmless. Only the grid is disposed; the buttons
            // stay in the group box.
            if (dgvMgcpBindings != null)
            {
                dgvMgcpBindings.Dispose();
                dgvMgcpBindings = null;
            }
        }
        #endregion

        /// <summary>
        /// Закрывающий деструктор
        /// </summary>
        ~MgcpToMacControl()
        {
            Dispose();
        }
    }
}
