/*
 * Loads a UTF-8 text file of comma-separated lines into three per-language dictionaries that map a
 * control name to its text, then exposes the one for the requested locale through current_dic.
 * Each line is split into locale, name and text, and the locale field picks which private Set
 * method stores the pair. The two constructors read the same format. They differ in where they
 * look for the file and in whether they report success through an out flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace ControlsDic
{
    public class ControlsDic
    {
        protected Dictionary<string, string> enControlText;
        protected Dictionary<string, string> ruControlText;
        protected Dictionary<string, string> roControlText;
        /// <summary>
        /// Points at one of the three dictionaries rather than a copy, and stays null when the file
        /// is missing or the locale is not en, ru or ro.
        /// </summary>
        public Dictionary<string, string> current_dic;
        private StreamReader sr;

        //конструктор с указанием пути к файлу словаря
        public ControlsDic(string locale,string dic_path)
        {
            //открываем файл с перечнем элементов и текстом, чтобы создать их словари
            if (File.Exists(dic_path + "Dictionary.txt")) sr = new StreamReader(dic_path+"Dictionary.txt", Encoding.UTF8); else return;
            //если файл с соответствиями не существует - ничего не делаем
            enControlText = new Dictionary<string, string>();
            ruControlText = new Dictionary<string, string>();
            roControlText = new Dictionary<string, string>();
            //наполняем словари
            while (!sr.EndOfStream)
            {
                string buf = sr.ReadLine();
                // The line "en,btnOk,OK" adds btnOk→OK to the English dictionary. Fields after the
                // third are ignored, so text containing a comma is cut short. A line with fewer
                // than three fields throws IndexOutOfRangeException, and other prefixes are
                // skipped.
                if (buf.Split(',')[0] == "en") SetDicEn(buf.Split(',')[1], buf.Split(',')[2]);
                if (buf.Split(',')[0] == "ru") SetDicRu(buf.Split(',')[1], buf.Split(',')[2]);
                if (buf.Split(',')[0] == "ro") SetDicRo(buf.Split(',')[1], buf.Split(',')[2]);
            }
            sr.Close();
            //задаем текущий словарь для класса
            if (locale == "en") current_dic = enControlText;
            if (locale == "ru") current_dic = ruControlText;
            if (locale == "ro") current_dic = roControlText;
        }

        //конструктор с выдачей результата готовности
        public ControlsDic(string locale, out bool done)
        {
            done = false;
            //открываем файл с перечнем элементов и текстом, чтобы создать их словари
            if (File.Exists("Dictionary.txt")) sr = new StreamReader("Dictionary.txt", Encoding.UTF8); else { done = false; return; }
            enControlText = new Dictionary<string, string>();
            ruControlText = new Dictionary<string, string>();
            roControlText = new Dictionary<string, string>();
            //наполняем словари
            while (!sr.EndOfStream)
            {
                string buf = sr.ReadLine();
                if (buf.Split(',')[0] == "en") SetDicEn(buf.Split(',')[1], buf.Split(',')[2]);
                if (buf.Split(',')[0] == "ru") SetDicRu(buf.Split(',')[1], buf.Split(',')[2]);
                if (buf.Split(',')[0] == "ro") SetDicRo(buf.Split(',')[1], buf.Split(',')[2]);
            }
            sr.Close();
            //задаем текущий словарь для класса
            if (locale == "en") current_dic = enControlText;
            else if (locale == "ru") current_dic = ruControlText;
            else if (locale == "ro") current_dic = roControlText; else { done = false; return; }
            // done is true only when the file exists and the locale is one of the three codes.
            done = true;
        }

        //методы для наполнения словаря
        private void SetDicEn(string name, string text)
        {
            // Add throws ArgumentException if a name repeats within the same language.
            enControlText.Add(name, text);
        }

        private void SetDicRu(string name, string text)
        {
            ruControlText.Add(name, text);
        }

        private void SetDicRo(string name, string text)
        {
            roControlText.Add(name, text);
        }

    }
}
