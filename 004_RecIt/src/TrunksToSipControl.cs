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
    /// Класс для работы с данными о соответствии TrunksToSipControl
    /// </summary>
	public class TrunksToSipControl
	{
        /// <summary>
        /// Кнопка для загрузки из CSV-файла в DataGerView
        /// </summary>
		public Button btnImportTrunksFromCsv; 
        /// <summary>
        ///  Кнопка для добавления строки в DataGridView
        /// </summary>
        public Button btnAddTrunkBinding;
        /// <summary>
        /// Кнопка для удаления строки из DataGridView
        /// </summary>
		public Button btnRemoveTrunkBinding;
        /// <summary>
        /// DataGridView для отображения номера ШПД и Sip-trunk
        /// </summary>
		public DataGridView dgvTrunkBindings;
        /// <summary>
        /// Ссылка на объект "Главная форма"
        /// </summary>
        private MainForm mf;
        /// <summary>
        /// Параметрок конструктор TrunksToSipControl
        /// </summary>
        /// <param name="ownerGroupBox">группа контролов, в которую вставить управляющие элементы</param>
        /// <param name="mf">ссылка на объект "Главная форма"</param>
        public TrunksToSipControl(GroupBox ownerGroupBox, MainForm mf)
		{
			// Makes relative paths opened later resolve against the application folder. This
			// changes the current directory for the whole process.
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

			this.mf = mf;

			btnImportTrunksFromCsv = new Button();
			btnImportTrunksFromCsv.Size = new Size(200, 24); 
			btnImportTrunksFromCsv.Location = new Point(20, 20); 
			btnImportTrunksFromCsv.BackColor = Color.Gainsboro; 
			btnImportTrunksFromCsv.Text = UseDictionary.TextFromDic("importFromCsv", mf.dic.current_dic); 				

			btnAddTrunkBinding = new Button();
			btnAddTrunkBinding.Size = new Size(80, 24); 
			// The buttons share one row at y = 20, each 20 px right of the previous one: 20–220,
			// 240–320 and 340–420.
			btnAddTrunkBinding.Location = new Point(btnImportTrunksFromCsv.Location.X + btnImportTrunksFromCsv.Width + 20, 20); 
			btnAddTrunkBinding.Text = UseDictionary.TextFromDic("btnAdd", mf.dic.current_dic);
			btnAddTrunkBinding.BackColor = Color.Gainsboro;
			
			btnRemoveTrunkBinding = new Button();
			btnRemoveTrunkBinding.Size = new Size(80, 24); 
			btnRemoveTrunkBinding.Location = new Point(btnAddTrunkBinding.Location.X + btnAddTrunkBinding.Width + 20, 20); 
			btnRemoveTrunkBinding.Text = UseDictionary.TextFromDic("btnDelete", mf.dic.current_dic);
			btnRemoveTrunkBinding.BackColor = Color.Gainsboro;
			
			btnImportTrunksFromCsv.Click += new EventHandler(btnImportFromCsv_Click);
			btnAddTrunkBinding.Click += new EventHandler(btnAddPhoneBinding_Click);
			btnRemoveTrunkBinding.Click += new EventHandler(btnRemovePhoneBinding_Click);

			dgvTrunkBindings = new DataGridView();
            dgvTrunkBindings.ColumnCount = 3;
			// The grid is 80 px shorter than the group box and starts below the 24 px button row.
			dgvTrunkBindings.Size = new Size(ownerGroupBox.Width - 40, ownerGroupBox.Height - 80); 
			dgvTrunkBindings.Location = new Point(10, 64); 
			dgvTrunkBindings.RowHeadersVisible = false; 
            dgvTrunkBindings.AllowUserToAddRows = false; 

			ownerGroupBox.Controls.AddRange(
				new Control[] {													
                                 btnImportTrunksFromCsv,
                                 btnAddTrunkBinding,
                                 btnRemoveTrunkBinding,
								 dgvTrunkBindings
							   });
			// The grid starts with zero rows. Rows come only from LoadCsv or the add button.
			SetUpColumns(0);
		}

        #region btnRemovePhoneBinding_Click

        /// <summary>
        /// Обработчик нажатия на кнопку btn_Remove
        /// </summary>
        /// <param name="sender">ссылка на объект</param>
        /// <param name="e">передаваемые параметры</param>
        private void btnRemovePhoneBinding_Click(object sender, EventArgs e)
		{
			if(dgvTrunkBindings.SelectedCells.Count > 0)
			{
				// Only the row of the first selected cell is removed, even when several rows are
				// selected.
				int select = dgvTrunkBindings.SelectedCells[0].RowIndex;
				// The placeholder row for new input is never removed.
				if(dgvTrunkBindings.Rows[select].IsNewRow == false)
				{
					dgvTrunkBindings.Rows.RemoveAt(select);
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
            int index = dgvTrunkBindings.RowCount;
			// With the placeholder row on, Rows[0] exists to clone even on an empty grid. It is
			// turned off again after the add.
			dgvTrunkBindings.AllowUserToAddRows = true;
			DataGridViewRow Row = (DataGridViewRow)dgvTrunkBindings.Rows[0].Clone();
			Row.Cells[0].Value = index + 1;
			dgvTrunkBindings.Rows.Add(Row);
			dgvTrunkBindings.EndEdit();
			dgvTrunkBindings.NotifyCurrentCellDirty(false);
			dgvTrunkBindings.AllowUserToAddRows = false;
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
			if (resultOfOpen == DialogResult.OK)
			{
				LoadCsv(openFileDialog1.FileName);
			}
		}
        #endregion

        #region SetUpColumns 

        /// <summary>
        /// Метод для установки размера и выравнивания столбцов Datagridview dgvTrunkBindings
        /// </summary>
        /// <param name="boundTrunks">количество привязанных транков</param>
        private void SetUpColumns(int boundTrunks) // Установка ширины столбцов датагрида
		{
			#region установка размера и выравнивания столбцов
			// A count of 0 removes every row.
			dgvTrunkBindings.RowCount = boundTrunks;
			dgvTrunkBindings.ColumnCount = 3;

            HeadersText();
			
			for(int i = 0; i < 3; i++)
			{
				dgvTrunkBindings.Columns[i].HeaderCell.Style.WrapMode = DataGridViewTriState.True;
				dgvTrunkBindings.Columns[i].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
				dgvTrunkBindings.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
				// Widths are 40, 130 and 245 px for the row number, extension and trunk columns.
				dgvTrunkBindings.Columns[i].Width = (i == 0 ? 40 : (i == 1 ? 130 : 245));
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
            // Header keys are "trunkHeaderText0" to "trunkHeaderText2". A missing key leaves that
            // header blank.
            for(int i = 0; i < 3; i++)
                dgvTrunkBindings.Columns[i].HeaderText = UseDictionary.TextFromDic("trunkHeaderText" + i.ToString(), mf.dic.current_dic);
        }
        #endregion

        #region ReindexPhonwsRows
 
        /// <summary>
        /// Метод для переиндексации строк Datagridview dgvTrunkBindings
        /// </summary>
        private void ReindexPhonwsRows()
		{
			for(int i = 0; i < dgvTrunkBindings.RowCount; i++)
				dgvTrunkBindings.Rows[i].Cells[0].Value = i + 1;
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
			dgvTrunkBindings.Rows.Clear();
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
			dgvTrunkBindings.AllowUserToAddRows = true;
            // After Clear only the placeholder row exists, so numbering starts at 1.
            int count = dgvTrunkBindings.RowCount;
			try
			{
				for(int i = 0; i < settingsFromCsv.Count; i++)
				{
					DataGridViewRow Row = (DataGridViewRow)dgvTrunkBindings.Rows[0].Clone();
					Row.Cells[0].Value = count;
					// Each line needs at least two fields split by MainForm.separator. Field 0 goes to
					// column 1, field 1 to column 2, and the rest are ignored. A line without the
					// separator throws; rows added before it stay, and the placeholder row goes.
					Row.Cells[1].Value = settingsFromCsv[i].Split(MainForm.separator)[0];
					Row.Cells[2].Value = settingsFromCsv[i].Split(MainForm.separator)[1];
					dgvTrunkBindings.Rows.Add(Row);
					count++;
				}
			}
			finally
			{
				dgvTrunkBindings.EndEdit();
				dgvTrunkBindings.NotifyCurrentCellDirty(false);
				dgvTrunkBindings.AllowUserToAddRows = false;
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
                // Column 0 is not written, because it is rebuilt on load. An empty cell is
                // written empty, and since the file is overwritten, a failure midway leaves only
                // the lines written before it.
                for (int j = 0; j < dgvTrunkBindings.RowCount; j++)
                    fileStream.WriteLine(Convert.ToString(dgvTrunkBindings.Rows[j].Cells[1].Value) + ";" + Convert.ToString(dgvTrunkBindings.Rows[j].Cells[2].Value));
            }
		}
         #endregion

        #region ReflectSettingsToScreen

        /// <summary>
		/// Метод для отображения текущих значений соответствий ШПД и Sip-trunk
		/// </summary>
		public void ReflectSettingsToScreen()
		{
			// Any failure, such as a missing file or a malformed line, is swallowed. The grid
			// keeps whatever rows were loaded.
			try
			{
				LoadCsv(MainForm.trunksFileName);
			}
			catch
			{				
			}
		}
        #endregion

        #region ReflectSettingsFromScreen

        /// <summary>
        /// Метод для применения значений соответствий ШПД и Sip-trunk
        /// </summary>
		public void ReflectSettingsFromScreen()
		{
			// A save failure is shown, so the user knows the file was not written.
			try
			{
				SaveCsv(MainForm.trunksFileName);
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}
        #endregion

        #region CheckExtsOrSip
        /// <summary>
        /// Метод для проверки правильной записи соответствия номера абонента ШПД и Sip-trunk
        /// </summary>
        /// <returns>true - номера записаны верно</returns>
        public bool CheckExtsOrSip()
		{
            // Both columns must hold 1 to 19 decimal digits, with no sign, spaces or other
            // characters. An empty grid passes.
            Regex reg = new Regex(@"^([\d]){1,19}$");
            for (int i = 0; i < dgvTrunkBindings.RowCount; i++)
            {
                // An empty cell fails too.
                if (!reg.IsMatch(Convert.ToString(dgvTrunkBindings.Rows[i].Cells[2].Value)) || !reg.IsMatch(Convert.ToString(dgvTrunkBindings.Rows[i].Cells[1].Value)))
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
            // A missing or unreadable file throws to the caller here.
            using (StreamReader sr = new StreamReader(MainForm.trunksFileName))
            {
                while (!sr.EndOfStream) // пока не конец файла
                {
                    settingsFromCsv.Add(sr.ReadLine()); // добавляем очередную строку в список
                }
            }
			// A different row count means the settings differ, without comparing values.
			if(settingsFromCsv.Count != dgvTrunkBindings.RowCount)
				return false;
			else
			{
				for(int i = 0; i < dgvTrunkBindings.RowCount; i++)
				{
					// Values are compared as typed and in row order. This grid has no
					// normalization on edit, so any extra character counts as a change.
					if(dgvTrunkBindings.Rows[i].Cells[2].Value.ToString() != settingsFromCsv[i].Split(MainForm.separator)[1] ||
						dgvTrunkBindings.Rows[i].Cells[1].Value.ToString() != settingsFromCsv[i].Split(MainForm.separator)[0])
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
            // The null check makes repeated calls harmless. Only the grid is disposed.
            if (dgvTrunkBindings != null)
            {
                dgvTrunkBindings.Dispose();
                dgvTrunkBindings = null;
            }
        }
        #endregion

        /// <summary>
        /// Закрывающий деструктор
        /// </summary>
        ~TrunksToSipControl()
        {
            Dispose();
        }
    }
}
