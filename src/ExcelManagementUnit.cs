/*
 * Reads and writes spreadsheets and delimited text as DataSet and DataTable objects by three
 * routes: OLE DB connections for whole workbooks, Excel COM interop for a single sheet, and
 * StreamReader/StreamWriter for delimited text. On the OLE DB route, ExcelFileType first checks
 * the file's leading bytes to choose one of two connection string formats, and OpenExcel then maps
 * each sheet to a DataTable of the same name. SaveExcel goes the other way, using CREATE TABLE and
 * parameterised INSERT statements. The interop and text exporters add a default extension when the
 * path lacks one and create the target folder, and failures inside their try blocks are shown in a
 * message box instead of being thrown. All methods are static and share no state.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace AuroraDeviceCommon.Utils
{
    public class ExcelManagementUnit
    {
        public ExcelManagementUnit()
        {

        }
        /// <summary>
        /// Placeholders are {0} the file path, {1} the HDR value YES or NO and {2} the IMEX value;
        /// used for files matching row 0 of the key table in ExcelFileType and for saves with
        /// OldExcel set.
        /// </summary>
        private const string ConnectStrFrm_Excel97_2003 = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=\"{0}\";Mode=ReadWrite|Share Deny None;Extended Properties='Excel 8.0; HDR={1}; IMEX={2}';Persist Security Info=False";
        /// <summary>
        /// Same placeholders through the ACE provider; used for files matching row 1 of the key
        /// table and for every save made by SaveExcelDB.
        /// </summary>
        private const string ConnectStrFrm_Excel = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=\"{0}\";Mode=ReadWrite|Share Deny None;Extended Properties='Excel 12.0; HDR={1}; IMEX={2}';Persist Security Info=False";

        /// <summary>
        /// Returns the index of the Key row whose five bytes equal the file's first five bytes, -1
        /// when neither row matches, or -2 when reading throws; OpenExcel turns -1 and -2 into
        /// exceptions. The file is opened before the try, so a missing or locked file throws to the
        /// caller instead of yielding -2.
        /// </summary>
        public static int ExcelFileType(string XlsFile)
        {
            ///////// Excel file unique key 
            ///// Old Excel Ver 97-2003 : 208,207,17,224,161
            ///// Excel 2007+ (OpenXml) : 80,75,3,4,20
            byte[,] Key = new byte[,] { { 208, 207, 17, 224, 161 }, { 80, 75, 3, 4, 20 } };
            int RetVal = -1;
            FileInfo fin = new FileInfo(XlsFile);

            FileStream fs_read = fin.Open(FileMode.Open);
            try
            {
                // Byte Type Read
                byte[] DataKey = new byte[5];
                fs_read.Read(DataKey, 0, 5);
                // The inner loop breaks at the first differing byte, so only a row matched through
                // j == 4 sets RetVal, and once row 0 has matched the outer check stops before row
                // 1 is tried.
                for (int i = 0; i < 2; i++)
                {
                    for (int j = 0; j < 5; j++)
                    {
                        if (DataKey[j] != Key[i, j])
                            break;
                        if (j == 4) RetVal = i;
                    }
                    if (RetVal >= 0) break;
                }
            }
            catch
            {
                RetVal = -2;
            }
            finally
            {
                // Runs on success and on failure, so the handle is released before OpenExcel opens
                // its own connection to the same file.
                fs_read.Close();  //File Open Handle close
            }
            return RetVal;
        }
        /// <summary>
        /// Loads every worksheet into its own DataTable within one DataSet; UseHeader chooses
        /// HDR=YES, where the first row supplies column names, or HDR=NO, where it is read as data.
        /// </summary>
        private static DataSet OpenExcel(string FileName, bool UseHeader)
        {
            DataSet DS = null;  //값을 반환하기 위한 DataSet
            //Excel Read시 XML type : Header String Control Flag
            string[] HDR = new string[] { "NO", "YES" };
            string HDR_string = "";
            //Connect String Buffer Allocation
            string ConnectString = "";
            if (UseHeader == true) HDR_string = HDR[1];
            else HDR_string = HDR[0];
            int ExcelFtype = ExcelFileType(FileName); //Excel Type Check
            // ExcelFileType can only return -2, -1, 0 or 1, so ConnectString is always set once
            // the switch falls through; reading passes IMEX 1 in both formats, while SaveExcel
            // passes 0.
            switch (ExcelFtype)
            {
                case -2:
                    throw new Exception(FileName + "의 형식검사중 오류가 발생하였습니다.");
                case -1:
                    throw new Exception(FileName + "은 엑셀 파일형식이 아닙니다.");
                case 0: // Old Excel Ver 97,2003
                    ConnectString = String.Format(ConnectStrFrm_Excel97_2003, FileName, HDR_string, "1");
                    break;
                case 1: // Excel Ver 2007 (OpenXml File Format Use)
                    ConnectString = String.Format(ConnectStrFrm_Excel, FileName, HDR_string, "1");
                    break;
            }

            OleDbConnection objConn = null; //OLEDB Class
            OleDbDataAdapter objAdapt = null;

            try
            {
                objConn = new OleDbConnection(ConnectString);
                objConn.Open();
                // The restriction array keeps only schema entries of type TABLE; of those, only
                // names containing $ are filled below.
                DataTable dtSheet = objConn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" });

                DS = new DataSet();

                foreach (DataRow dr in dtSheet.Rows)
                {
                    // TableDirect lets the schema name itself serve as the command text, with no
                    // SELECT statement.
                    objAdapt = new OleDbDataAdapter(dr["TABLE_NAME"].ToString(), objConn);
                    objAdapt.SelectCommand.CommandType = CommandType.TableDirect;
                    // With this off, every loaded row keeps RowState Added instead of becoming
                    // Unchanged.
                    objAdapt.AcceptChangesDuringFill = false;
                    //Excel Sheet의 경우 테이블 이름으로 변환이 될때 ' 오류가 발생할 수 있음
                    //각각의 Sheet이름을 Table이름으로 받아오는 경우
                    string TableNM = dr["TABLE_NAME"].ToString().Replace("$", string.Empty).Replace("'", string.Empty);
                    // Entries without $ are skipped, so a workbook with no such entries yields an
                    // empty DataSet rather than null.
                    if (dr["TABLE_NAME"].ToString().Contains("$")) objAdapt.Fill(DS, TableNM);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            finally
            {
                if (objConn != null) objConn.Close();// 연결이 살아있으면 연결 종료
            }
            return DS;
        }
        /// <summary>
        /// Writes each DataTable as a sheet named after its TableName, with one CHAR(255) column
        /// per DataColumn and one INSERT per row. If the file exists and ExistDel is false, it
        /// returns true without writing anything; any exception during writing makes it return
        /// false instead of throwing.
        /// </summary>
        private static bool SaveExcel(string FileName, DataSet DS, bool ExistDel, bool OldExcel)
        {
            bool SResult = true;
            //File이 존재하다면?
            if (File.Exists(FileName))
                if (ExistDel == true) File.Delete(FileName);
                else return SResult;
            //파일 저장 명
            string Fname = FileName;
            OleDbConnection objConn = null;

            try
            {
                OleDbCommand objCmdSelect = null;
                //Connect String Buffer Allocation
                string ConnectString = "";
                // The provider gets the path with an extension added so it picks the format:
                // FileName "out" is written as "out.xlsx" and "out.xlsx" as "out.xlsx.xlsx", and
                // the finally block renames either one back to FileName.
                if (OldExcel == true)
                {
                    Fname = Fname + ".xls";
                    ConnectString = String.Format(ConnectStrFrm_Excel97_2003, Fname, "YES", "0");
                }
                else
                {
                    Fname = Fname + ".xlsx";
                    ConnectString = String.Format(ConnectStrFrm_Excel, Fname, "YES", "0");
                }
                //Excel 연결
                objConn = new OleDbConnection(ConnectString);
                objConn.Open();
                foreach (DataTable dt in DS.Tables)
                {
                    string sheetName = dt.TableName;
                    StringBuilder strSheetColumCret = new StringBuilder();
                    StringBuilder strSheetColumInse = new StringBuilder();
                    foreach (DataColumn dc in dt.Columns)
                    {
                        // A comma goes before every column but the first, so the two lists grow in
                        // step, as "[A] CHAR(255),[B] CHAR(255)" and "[A],[B]".
                        if (strSheetColumCret.Length > 0)
                        {
                            strSheetColumCret.Append(",");
                            strSheetColumInse.Append(",");

                        }
                        //전체 255자안에서만 데이타 입력이 가능하므로 255자로 고정한다.
                        //255자가 넘을 경우 Strinc Or Binary Data would be truncated 메시지 발생 And 메모리 크기가 255이다.
                        strSheetColumCret.Append("[" + dc.ColumnName.Replace("'", "''") + "] CHAR(255)");

                        // The same bracketed name, with single quotes doubled, is used in both
                        // lists, so the INSERT column names match the created columns.
                        strSheetColumInse.Append("[" + dc.ColumnName.Replace("'", "''") + "]");

                    }
                    // With the Excel provider, CREATE TABLE adds a new sheet whose first row holds
                    // the column names; the INSERT below addresses it with a trailing $.
                    objCmdSelect = new OleDbCommand("CREATE TABLE [" + sheetName + "](" + strSheetColumCret.ToString() + ")", objConn);
                    objCmdSelect.ExecuteNonQuery();
                    //Data Updating Sheet
                    foreach (DataRow dr in dt.Rows)
                    {
                        StringBuilder strInsertCell = new StringBuilder();
                        // A new command for each row keeps each row's parameter list separate.
                        objCmdSelect = new OleDbCommand();
                        objCmdSelect.Connection = objConn;
                        foreach (DataColumn dc in dt.Columns)
                        {
                            if (strInsertCell.Length > 0)
                                strInsertCell.Append(",");
                            strInsertCell.Append("?");
                            // OLE DB binds the ? markers by position, so parameters are added in
                            // column order and the names @p0, @p1 and so on only need to differ.
                            // Each value is stored as its ToString text, so a DBNull becomes an
                            // empty string.
                            objCmdSelect.Parameters.AddWithValue("@p" + objCmdSelect.Parameters.Count, dr[dc.ColumnName].ToString());
                        }
                        // For a sheet named Data with columns A and B this builds INSERT INTO
                        // [Data$]([A],[B]) VALUES (?,?).
                        objCmdSelect.CommandText = "INSERT INTO [" + sheetName + "$](" + strSheetColumInse.ToString() + ") VALUES (" + strInsertCell.ToString() + ")";
                        objCmdSelect.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
                // The exception is dropped here and reported only through the false result.
                SResult = false;
            }
            finally
            {
                if (objConn != null) objConn.Close();// 연결이 살아있으면 연결 종료
                // The rename runs even after a failed write, so whatever was written still reaches
                // FileName; errors from the move are ignored.
                try
                {
                    if (File.Exists(Fname))
                    {
                        File.Move(Fname, FileName);
                    }
                }
                catch
                {
                }
            }
            return SResult;
        }
        /// <summary>
        /// 엑셀에 있는 파일을 읽고 DB형식으로 변환.. 
        /// 엑셀의 경우 같은 Table이므로.. Table 모두 통합 한후 DB로 반환하도록 구성.. 
        /// </summary>
        /// <param name="ExcelFile"></param>
        /// <returns></returns>
        public static DataSet OpenExcelDB(string ExcelFile)
        {
            // Always treats the first row of each sheet as column names.
            return OpenExcel(ExcelFile, true);
        }
        public static bool SaveExcelDB(string ExcelFile, DataSet DS)
        {
            // Deletes any existing file first, writes in the 2007+ format through the ACE
            // provider, then renames the result to ExcelFile with no extension added.
            return SaveExcel(ExcelFile, DS, true, false);
        }

        // ImportFromExcel - Excel 파일에서 DataTable로 데이터 가져오기
        public static DataTable ImportFromExcel(string path, bool isFirstRowHeader = true)
        {
            // Starts an Excel instance, opens the workbook and reads only the first sheet's used
            // range into a DataTable. Interop collections and value arrays are 1-based, which is
            // why the indices below start at 1.
            var excelApp = new Microsoft.Office.Interop.Excel.Application();
            Microsoft.Office.Interop.Excel.Workbook workBook =
                    excelApp.Workbooks.Open(path);
            Microsoft.Office.Interop.Excel._Worksheet workSheet = workBook.Sheets[1];
            Microsoft.Office.Interop.Excel.Range excelRange = workSheet.UsedRange;

            DataTable table = new DataTable();

            int rows = excelRange.Rows.Count;
            int cols = excelRange.Columns.Count;

            // get_Value returns a 1-based two-dimensional array indexed row first, so GetLength(0)
            // is the row count and GetLength(1) is the column count.
            object[,] valueArray = (object[,])excelRange.get_Value(
                        Microsoft.Office.Interop.Excel.XlRangeValueDataType.xlRangeValueDefault);


            int startRow = 1;
            if (isFirstRowHeader)
            {
                //첫번째 열이 헤더일경우... 
                foreach (int col in Enumerable.Range(1, valueArray.GetLength(1)))
                {
                    // Header cells become column names through ToString, so an empty header cell,
                    // which comes back as null, throws here, and so does a duplicate name.
                    table.Columns.Add(valueArray[startRow, col].ToString());
                }
                ++startRow;
            }
            else
            {
                // 헤더가 없을 경우 열 자료형태에 맞게 열고..
                foreach (int col in Enumerable.Range(1, valueArray.GetLength(1)))
                {
                    table.Columns.Add();
                }
            }
            // The count makes the range end at the last row: with a header and 10 used rows,
            // Range(2, 9) yields rows 2 to 10.
            foreach (int row in Enumerable.Range(startRow, valueArray.GetLength(0) - startRow + 1))
            {
                table.Rows.Add(
                    Enumerable.Range(1, valueArray.GetLength(1))
                    .Select(col => valueArray[row, col])
                    .ToArray());
            }

            // Collecting and running finalizers before ReleaseComObject clears the wrappers left
            // by intermediate interop objects such as Workbooks and Rows, which lets the Excel
            // process end after Quit.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Marshal.ReleaseComObject(excelRange);
            Marshal.ReleaseComObject(workSheet);

            // The workbook is closed before its wrapper is released, and the application quits
            // only after everything it owns has been released.
            workBook.Close();
            Marshal.ReleaseComObject(workBook);

            excelApp.Quit();
            Marshal.ReleaseComObject(excelApp);

            return table;
        }

        // ExportToExcel - DataTable를 Excel파일로 내보내기
        public static void ExportToExcel(string path, DataTable table)
        {
            // Only the last five characters are checked: "report" becomes "report.xlsx", while
            // "a.xls" and "b.xlsx" are kept as they are. A path shorter than five characters
            // throws here, outside the try.
            if (!path.Substring(path.Length - 5, 5).Contains(".xls"))
            {
                path += ".xlsx";
            }

            try
            {
                // The folder is created first so that SaveAs has somewhere to write.
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                var excelApp = new Microsoft.Office.Interop.Excel.Application();
                excelApp.Workbooks.Add();

                // single worksheet
                Microsoft.Office.Interop.Excel._Worksheet workSheet = excelApp.ActiveSheet;

                // column headings
                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // Excel cells are 1-based: headers go in row 1, and DataTable row r goes to
                    // sheet row r + 2, so table row 0 lands in sheet row 2.
                    workSheet.Cells[1, (i + 1)] = table.Columns[i].ColumnName;
                }

                // rows
                for (int row = 0; row < table.Rows.Count; row++)
                {
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        workSheet.Cells[(row + 2), (i + 1)] = table.Rows[row][i];
                    }
                }

                // An existing file is deleted first, so the save replaces it.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                workSheet.SaveAs(path);
                excelApp.Quit();
            }
            catch (Exception ex)
            {
                // The error is shown to the user and not rethrown, so callers get no sign that
                // nothing was saved.
                MessageBox.Show(string.Format("fail to save excel file.\n{0}", ex.Message));
            }
        }

        // ImportFromCsv - Csv 파일에서 DataTable로 데이터 가져오기
        public static DataTable ImportFromCsv(string path, bool isFirstRowHeader = true)
        {
            // Reads a tab-separated file into string columns; the first line always sets the
            // column count, whether or not it also supplies the names.
            DataTable dataTable = new DataTable();

            StreamReader sr = new StreamReader(path);
            // An empty file makes ReadLine return null, so this line throws.
            string[] header = sr.ReadLine().Split('\t');

            if (isFirstRowHeader == true)
            {
                foreach (string value in header)
                {
                    dataTable.Columns.Add(value);
                }
            }
            else
            {
                foreach (string value in header)
                {
                    dataTable.Columns.Add();
                }

                // The reader is reopened at the start so the first line is read again, this time
                // as a data row.
                sr.Close();
                sr = new StreamReader(path);
            }

            while (!sr.EndOfStream)
            {
                string[] rows = System.Text.RegularExpressions.Regex.Split(sr.ReadLine(), "\t");
                DataRow dataRow = dataTable.NewRow();

                // Exactly header.Length fields are copied from each line: extra fields are
                // dropped, and a line with fewer fields throws IndexOutOfRangeException. An empty
                // line splits into one empty field.
                for (int i = 0; i < header.Length; i++)
                {
                    dataRow[i] = rows[i];
                }

                dataTable.Rows.Add(dataRow);
            }

            sr.Close();
            return dataTable;
        }

        // ImportDataFromCsv - Csv 파일에서 DataTable로 데이터 가져오기(Data Type이 정해진 버전 => double)
        public static DataTable ImportDataFromCsv(string path, bool isFirstRowHeader = true, char splitChar = '\t')
        {
            // Like ImportFromCsv but with a chosen separator and numeric values; with a header,
            // every column is typed double, and without one, default string columns are created.
            DataTable dataTable = new DataTable();

            StreamReader sr = new StreamReader(path);
            string[] header = sr.ReadLine().Split(splitChar);

            if (isFirstRowHeader == true)
            {
                foreach (string value in header)
                {
                    // Header names are trimmed, so " B " becomes the column B.
                    dataTable.Columns.Add(new DataColumn(value.Trim(), typeof(double)));
                }
            }
            else
            {
                foreach (string value in header)
                {
                    dataTable.Columns.Add();
                }

                sr.Close();
                sr = new StreamReader(path);
            }

            while (!sr.EndOfStream)
            {
                string charString = splitChar.ToString();
                // The header line was split with string.Split, but data lines are split with the
                // separator as a regular expression, so a character with regex meaning, such as
                // '|', is read here as a pattern.
                string[] rows = System.Text.RegularExpressions.Regex.Split(sr.ReadLine(), charString);
                DataRow dataRow = dataTable.NewRow();
                // items is rebuilt for each line, so a field that fails to parse never keeps a
                // value from the previous row.
                var items = new object[header.Length];
                for (int i = 0; i < header.Length; i++)
                {
                    double tmpVal = 0.0;
                    // A field that fails to parse leaves its entry null: "1.5\tabc" gives {1.5,
                    // null}. Parsing follows the current culture's number format.
                    if (double.TryParse(rows[i], out tmpVal))
                        items[i] = tmpVal;
                }
                dataRow.ItemArray = items;
                dataTable.Rows.Add(dataRow);
            }
            sr.Close();
            return dataTable;
        }

        // ExportToCSV - DataTable를 Csv파일로 내보내기
        public static void ExportToCSV(string path, DataTable table, string splitString = "\t", bool usingUnicode = true)
        {
            // Only the last four characters are checked: "log" becomes "log.csv" and "log.csv" is
            // kept. A path shorter than four characters throws before the try.
            if (!path.Substring(path.Length - 4, 4).Contains(".csv"))
            {
                path += ".csv";
            }

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                StreamWriter sw;
                // Encoding.Unicode writes UTF-16 little-endian; otherwise the StreamWriter default
                // of UTF-8 is used. Either way, an existing file is overwritten.
                if (usingUnicode == true)
                {
                    sw = new StreamWriter(path, false, Encoding.Unicode);
                }
                else
                {
                    sw = new StreamWriter(path, false);
                }
                string tmpString = "";

                for (int i = 0; i < table.Columns.Count; i++)
                {
                    // The header puts splitString only between names, but data rows end every cell
                    // with it: columns A, B and C give the header "A\tB\tC" and rows such as
                    // "1\t2\t3\t".
                    tmpString +=
                        (table.Columns[i].ColumnName + ((i != table.Columns.Count - 1) ? (splitString) : (""))
                         );
                }
                sw.WriteLine(tmpString);
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    tmpString = "";
                    for (int j = 0; j < table.Columns.Count; j++)
                    {
                        tmpString += (table.Rows[i][j].ToString()
                                      + splitString
                                     );
                    }
                    sw.WriteLine(tmpString);
                }
                sw.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("fail to save csv file.\n{0}", ex.Message));
            }
        }
        // ExportToCSVAdd - DataTable를 Csv파일로 내보내기
        public static void ExportToCSVAdd(string path, DataTable table)
        {
            // Appends rows to an existing file, or creates the file with a header first; output is
            // always UTF-16, and each data cell ends with a tab as in ExportToCSV.
            if (!path.Substring(path.Length - 4, 4).Contains(".csv"))
            {
                path += ".csv";
            }

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(path)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }

                // Existence is checked before the writer opens, because opening creates the file;
                // the flag then picks append mode and decides whether the header is written.
                bool IsFileExist = File.Exists(path);
                StreamWriter sw = new StreamWriter(path, IsFileExist, Encoding.Unicode);

                if (IsFileExist == false)
                {
                    string item = "";
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        // Header names here are separated by a space and a tab, as in "A \tB",
                        // while data cells below end with a plain tab.
                        item += (table.Columns[i].ColumnName + ((i != table.Columns.Count - 1) ? (" \t") : ("")));
                    }
                    sw.WriteLine(item);
                }

                string tmpString;
                for (int i = 0; i < table.Rows.Count; i++)
                {
                    tmpString = "";
                    for (int j = 0; j < table.Columns.Count; j++)
                    {
                        tmpString += (table.Rows[i][j].ToString() + "\t");
                    }
                    sw.WriteLine(tmpString);
                }
                sw.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("fail to save csv file Add.\n{0}", ex.Message));
            }
        }
        // AppendStringInCSV - Csv파일에 문자열 추가하기
        public static void AppendStringInCSV(string path, string strItem, string strData, bool useCellTracker = true)
        {
            // Writes strData as one line at the end of the file, preceded by strItem only when the
            // file did not exist before this call.
            if (!path.Substring(path.Length - 4, 4).Contains(".csv"))
            {
                path += ".csv";
            }

            try
            {
                bool IsFileExist = false;
                // IsFileExist is set to true when the file is missing, so the check below writes
                // the header only for a new file; the folder is created only in that case.
                if (File.Exists(path) == false)
                {
                    //폴더 생성
                    IsFileExist = true;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                }
                // FileMode.Append creates the file if needed and writes at its end;
                // FileShare.ReadWrite lets other handles keep reading and writing the file
                // meanwhile.
                FileStream result = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite); //파일쓰기
                StreamWriter sw = new StreamWriter(result, Encoding.Unicode); //파일쓰기

                if (IsFileExist == true) //if doesn't exist then write header
                {
                    sw.WriteLine(strItem);
                }
                sw.WriteLine(strData);
                sw.Flush();
                sw.Close();
                result.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("fail to save csv file.\n{0}", ex.Message));
            }
        }
    }
}
