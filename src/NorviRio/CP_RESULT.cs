using System;
using System.Data;
using System.Collections;
namespace NorviRio
{
	public class CP_RESULT
	{
		public string TableName;
		public string[] FieldNames;
		public FieldType[] FieldTypes;
		public int FieldCount;
		public int RowCount;
		public int CurrentRow;
		public DataTable FieldValues;
		public string ErrorMessage;

		public CP_RESULT(string errormsg = "")
		{
			TableName = "";
			FieldNames = null;
			FieldValues = null;
			FieldTypes = null;
			CurrentRow = 0;
			FieldCount = 0;
			ErrorMessage = errormsg;
		}

		/// <summary>
		/// Returns null if the name is unknown. FindIndex gives -1 and the column lookup then
		/// throws.
		/// </summary>
		public System.Data.DataColumn ColumnByFieldname(string fieldname)
		{
			try
			{
				int index = Array.FindIndex(FieldNames, w => w == fieldname);
				return FieldValues.Columns[index];
			}
			catch (Exception ex)
			{
				cputilities.Log("ColumnByFieldname: Exception thrown getting column " + fieldname + ": " + ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Returns -1 when the name is not found or FieldNames is null.
		/// </summary>
		public int ColIndexByFieldName(string fieldname)
		{
			try
			{
				return Array.FindIndex(FieldNames, w => w == fieldname);
			}
			catch (Exception ex)
			{
				cputilities.Log("ColIndexByFieldName: Exception thrown: " + ex.Message);
				return -1;
			}
		}

		/// <summary>
		/// Reads a binary query result. Layout: version byte, which must be 1; record type byte;
		/// then, for type 1, field count (short), row count (int), a size per field, an attribute
		/// byte per field, the field names, then RowCount × FieldCount strings in row order. Any
		/// other record type carries only a row count and gives no columns. Returns ErrorMessage,
		/// which is empty on success.
		/// </summary>
		public string ParseQuery(PacketParser call)
		{
			int format = -1;
			try
			{
				format = Convert.ToInt16(call.get_char());
			}
			catch (Exception ex)
			{
				ErrorMessage = "ParseQuery: Exception thrown attempting to read version number: " + ex.Message;
				return ErrorMessage;
			}

			switch (format)
			{
				case 1:
					{ }
					break;
				default:
					ErrorMessage = "Invalid query result version, please update your software";
					return ErrorMessage;
			}

			short[] attributes = null;
			short[] sizes = null;
			System.Collections.Generic.List<string[]> fieldvalues = null;
			CurrentRow = 0;
			FieldCount = 0;

			try
			{
				int recordtype = Convert.ToInt16(call.get_char());
				if (recordtype == 1)
				{
					FieldCount = call.get_short();
					RowCount = call.get_int();
					sizes = new short[FieldCount];
					attributes = new short[FieldCount];
					FieldNames = new string[FieldCount];
					FieldTypes = new FieldType[FieldCount];
					fieldvalues = new System.Collections.Generic.List<string[]>();
					int i;

					for (i = 0; i < FieldCount; ++i)
					{
						sizes[i] = call.get_short();
					}
					for (i = 0; i < FieldCount; ++i)
					{
						attributes[i] = Convert.ToInt16(call.get_byte());
					}
					for (i = 0; i < FieldCount; ++i)
					{
						FieldNames[i] = call.get_string();
					}

					ArrayList columns = new ArrayList();
					// The server's numbers and dates read the same in every culture.
					FieldValues = new System.Data.DataTable("ReportOutput") { Locale = System.Globalization.CultureInfo.InvariantCulture };
					for (i = 0; i < FieldCount; ++i)
					{
						FieldInfo col = new FieldInfo();
						col.fieldname = FieldNames[i];
						// Attribute codes map to column types: 2 bool; 3,4 int; 5,6 double; 7
						// date; 8 time; 0 and unknown codes string. Size is kept only for strings.
						switch (attributes[i])
						{
							case 2:
								col.fieldtype = FieldType.ftBoolean;
								FieldValues.Columns.Add(col.fieldname, typeof(bool));
								break;
							case 3:
							case 4:
								col.fieldtype = FieldType.ftInteger;
								FieldValues.Columns.Add(col.fieldname, typeof(int));
								break;
							case 5:
							case 6:
								col.fieldtype = FieldType.ftFloat;
								FieldValues.Columns.Add(col.fieldname, typeof(double));
								break;
							case 7:
								col.fieldtype = FieldType.ftDate;
								FieldValues.Columns.Add(col.fieldname, typeof(DateTime));
								break;
							case 8:
								col.fieldtype = FieldType.ftTime;
								FieldValues.Columns.Add(col.fieldname, typeof(DateTime));
								break;
							case 0:
							default:
								col.fieldtype = FieldType.ftString;
								col.size = sizes[i];
								FieldValues.Columns.Add(col.fieldname, typeof(string));
								break;
						}
						FieldTypes[i] = col.fieldtype;
						columns.Add(col);
					}

					for (i = 0; i < RowCount; i++)
					{
						fieldvalues.Add(new string[FieldCount]);
						DataRow newrow = FieldValues.NewRow();
						string rowtext  = "Row: ";
						for (int x = 0; x < FieldCount; x++)
						{
							string val = call.get_string();

							// A null value marks the end of data. The partial row is still added,
							// and then the row loop stops.
							if (val == null) // Should never happen with current serverside implementation.
							{
								ErrorMessage = "ParseQuery: Unexpected end of file found";
								break;
							}

							try
							{
								fieldvalues[i][x] = val;
							}
							catch (ArgumentException ex)
							{
								string text = "ParseQuery: Exception thrown while parsing(1): " + ex.Message;
								cputilities.Log(text);
							}

							string column = FieldNames[x];

							try
							{
								// The string is converted to the column's type by DataRow. A value
								// that fails to convert is logged and left as DBNull instead of
								// stopping the parse.
								newrow[column] = val;
							}
							catch (ArgumentException ex)
							{
								string text = "ParseQuery: Exception thrown while parsing(2): " + ex.Message;
								cputilities.Log(text);
							}

							rowtext = rowtext + column + "=" + val + "    ";
						}
						FieldValues.Rows.Add(newrow);

						// ErrorMessage is set only by the end-of-data check in this loop, so this
						// stops after the partial row.
						if (ErrorMessage.Length > 0)
							break;
					}
				}
				else
				{
					RowCount = call.get_int();
				}
				return ErrorMessage;
			}
			catch (Exception ex)
			{
				ErrorMessage = "ParseQuery: Exception thrown while parsing: " + ex.Message;
				cputilities.Log(ErrorMessage);
				return ErrorMessage;
			}
		}

		/// <summary>
		/// Parses a field spec of the form "name&lt;type,size,label&gt;". For example
		/// "qty&lt;INT,8&gt;" gives ftInteger with displaylabel "8".
		/// "desc&lt;STRING,40,Description&gt;" gives ftString, size 40 and label "Description".
		/// With no "&lt;", the field is a plain string. Any parse error sets ErrorMessage and
		/// returns a FieldInfo with an empty fieldname.
		/// </summary>
		public FieldInfo GetField(string text)
		{
			FieldInfo fi = new FieldInfo();

			try
			{
				fi.fieldtype = FieldType.ftString;
				fi.fieldname = "";

				int i = 0;
				while (i < text.Length)
				{
					char c = text[i];
					if (c == '<')
						break;
					fi.fieldname += c.ToString();
					i++;
				}

				fi.displaylabel = "";
				string ft = "";
				string size = "";
				string label = "";

				if (i < text.Length && text[i] == '<')
				{
					i++;

					while (i < text.Length)
					{
						// Leading spaces and tabs after each "<" or "," are skipped. Trailing ones
						// stay part of the token.
						char c = text[i];
						if (c != ' ' && c != '\t')
							break;
						i++;
					}

					while (true)
					{
						if (i == text.Length)
						{
							ErrorMessage = "Error occurred parsing '" + text + "' while looking for '>'";
							fi.fieldname = "";
							return fi;
						}

						char c = text[i];
						if (c == '>')
							break;

						if (c == ',')
						{
							i++;

							while (i < text.Length)
							{
								c = text[i];
								if (c != ' ' && c != '\t')
									break;
								i++;
							}

							while (true)
							{
								if (i == text.Length)
								{
									ErrorMessage = "Error occurred parsing '" + text + "' while looking for '>'";
									fi.fieldname = "";
									return fi;
								}

								c = text[i];
								if (c == '>')
									break;

								if (c == ',')
								{
									i++;

									while (i < text.Length)
									{
										c = text[i];
										if (c != ' ' && c != '\t')
											break;
										i++;
									}

									while (true)
									{
										if (i == text.Length)
										{
											ErrorMessage = "Error occurred parsing '" + text + "' while looking for '>'";
											fi.fieldname = "";
											return fi;
										}

										c = text[i];
										if (c == '>')
											break;

										label += c.ToString();
										i++;
									}
									break;
								}
								else
								{
									size += c.ToString();
									i++;
								}
							}
							break;
						}
						else
						{
							ft += c.ToString();
							i++;
						}
					}
				}

				// An empty type or "STRING" (any case) keeps ftString. For strings, size is parsed
				// as a short, and a label is used only when a size is given. A size that is not a
				// number throws and is caught below, which fails the field.
				if (ft == "" || (string.Compare(ft, "STRING", true) == 0))
				{
					if (size.Length != 0)
					{
						fi.size = short.Parse(size);
						if (label.Length > 0)
							fi.displaylabel = label;
					}
				}
				else
				{
					if ((string.Compare(ft, "INT", true) == 0) || (string.Compare(ft, "INTEGER", true) == 0))
						fi.fieldtype = FieldType.ftInteger;
					else
						if ((string.Compare(ft, "BOOL", true) == 0) || (string.Compare(ft, "BOOLEAN", true) == 0))
							fi.fieldtype = FieldType.ftBoolean;
						else
							if (string.Compare(ft, "REAL", true) == 0)
								fi.fieldtype = FieldType.ftFloat;
							else
								if (string.Compare(ft, "MONEY", true) == 0)
									fi.fieldtype = FieldType.ftCurrency;
								else
									if (string.Compare(ft, "DATE", true) == 0)
										fi.fieldtype = FieldType.ftDate;
									else
										if (string.Compare(ft, "TIME", true) == 0)
											fi.fieldtype = FieldType.ftTime;
										else
										{
											ErrorMessage = "Invalid field type specified '" + ft + "'. Valid types are: STRING, INT, BOOL, REAL, MONEY, DATE, TIME";
											fi.fieldname = "";
											return fi;
										}
					// For non-string types the second token becomes the display label, and any
					// third token is ignored.
					if (size.Length > 0)
						fi.displaylabel = size;
				}
			}
			catch (Exception ex)
			{
				ErrorMessage = "GetField: Exception thrown while parsing: " + ex.Message;
				cputilities.Log(ErrorMessage);
				fi.fieldname = "";
			}

			return fi;
		}
	}

	public class ReportResult
	{
		public System.Collections.Generic.List<CP_RESULT> TableList;
		public string ErrorMessage;

		public ReportResult(string errormsg = "")
		{
			TableList = new System.Collections.Generic.List<CP_RESULT>();
			ErrorMessage = errormsg;
		}

		/// <summary>
		/// Returns null when no table has that name. The match is exact and case-sensitive.
		/// </summary>
		public CP_RESULT GetTable(string table_name)
		{
			try
			{
				return TableList.Find(t => t.TableName == table_name);
			}
			catch (Exception ex)
			{
				ErrorMessage = "GetTable: Exception thrown: " + ex.Message;
				cputilities.Log(ErrorMessage);
				return null;
			}
		}

		/// <summary>
		/// Reads a text report: first header lines, one per table, with fields separated by "^",
		/// then "^"-separated data lines, each tagged with a table name. Tables are collected in
		/// TableList, and the method returns ErrorMessage, which is empty on success.
		/// </summary>
		public string ParseReport(PacketParser call)
		{
			ErrorMessage = string.Empty;

			CP_RESULT ctable = null;
			string headerline = "";

			try
			{
				// Parse header
				headerline = call.get_headerline();
				if (headerline.Length == 0)
				{
					ErrorMessage = "ParseReport: Error! No header returned.";
					cputilities.Log(ErrorMessage);
					return "ParseReport: Error! No header returned.";
				}
			}
			catch (Exception ex)
			{
				ErrorMessage = "ParseReport: Exception thrown calling get_headerline: " + ex.Message;
				cputilities.Log(ErrorMessage);
				return ErrorMessage;
			}

			// A header that begins with "ERROR" (any case) is the server's own message and is
			// returned unchanged as the error.
			if (String.Compare(headerline, 0, "ERROR", 0, 5, true) == 0)
			{
				ErrorMessage = headerline;
				return headerline;
			}

			try
			{
				// Each loop pass reads one table header. An empty header line ends the header
				// section, and data lines follow.
				for (; ; headerline = call.get_headerline())
				{

					if (headerline.Length == 0)
						break;

					// Parse Table Name
					string table_name = "";
					int index = 0;
					for (; index != headerline.Length; index++)
					{
						char c = headerline[index];
						if (c == '^')
						{
							index++;
							break;
						}
						table_name = table_name + c.ToString();
					}

					if ((index == headerline.Length) && (table_name.Length == 0))
					{
						ErrorMessage = "ParseReport: No table name found in header.";
						cputilities.Log(ErrorMessage);
						return ErrorMessage;
					}

					// Table names should be no longer than 16 characters
					if (table_name.Length > 16)
					{
						ErrorMessage = "ParseReport: Invalid table name: " + table_name + " in header.";
						cputilities.Log(ErrorMessage);
						return ErrorMessage;
					}

					// Start a new table
					ctable = TableList.Find(t => t.TableName == table_name);
					if (ctable == null)
					{
						ctable = new CP_RESULT("");
						ctable.TableName = table_name;
						TableList.Add(ctable);
					}
					else
					{
						// We've found the table name again...
						// This a a new table so backup and we'll go for it on the next call
						call.BackUp(headerline.Length + 1);
						break;
					}

					// Parse fields
					ArrayList columns = new ArrayList();
					while (true)
					{
						string text = "";
						for (; index < headerline.Length; index++)
						{
							char c = headerline[index];
							if (c == '^')
							{
								index++;
								break;
							}

							// A newline ends the current field. If it is the first character of a
							// field, the field becomes "\n", which ends the field list for this
							// table.
							if (c == '\n')
							{
								// Skip over giant header from SERVER2.
								if (text.Length == 0)
								{
									text = text + c.ToString();
								}
								index++;
								break;
							}

							text = text + c.ToString();
						}

						// The end of the header line with no pending text ends the field list.
						// Text at the end of the line still becomes a final field.
						if ((index == headerline.Length) && (text.Length == 0))
							break;

						if (text.Length == 0)
						{
							ErrorMessage = "ParseReport: Blank fieldname found.";
							cputilities.Log(ErrorMessage);
							return ErrorMessage;
						}

						if (text == "\n")
							break;

						// GetField signals failure with an empty fieldname and leaves the reason
						// in the table's ErrorMessage.
						FieldInfo fi = ctable.GetField(text);
						if (fi.fieldname.Length == 0)
						{
							ErrorMessage = ctable.ErrorMessage;
							break;
						}
						columns.Add(fi);
					}

					ctable.FieldCount = columns.Count;
					ctable.FieldTypes = new FieldType[ctable.FieldCount];
					ctable.FieldNames = new string[ctable.FieldCount];

					// Field types, names and an empty DataTable exist before the error check. A
					// caller that gets an error still sees arrays of the right length. The
					// server's numbers and dates read the same in every culture.
					ctable.FieldValues = new System.Data.DataTable("ReportOutput") { Locale = System.Globalization.CultureInfo.InvariantCulture };
					if (ErrorMessage.Length > 0)
					{
						cputilities.Log(ErrorMessage);
						return ErrorMessage;
					}

					IEnumerator enumC = columns.GetEnumerator();
					int i = 0;
					while (enumC.MoveNext())
					{
						FieldInfo fi = (FieldInfo)enumC.Current;
						ctable.FieldTypes[i] = fi.fieldtype;

						switch (fi.fieldtype)
						{
							case FieldType.ftString:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(string));
								break;
							case FieldType.ftCharacter:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(string));
								break;
							case FieldType.ftBoolean:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(bool));
								break;
							case FieldType.ftInteger:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(int));
								break;
							case FieldType.ftShort:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(short));
								break;
							case FieldType.ftFloat:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(double));
								break;
							case FieldType.ftCurrency:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(double));
								break;
							case FieldType.ftDate:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(DateTime));
								break;
							case FieldType.ftTime:
								ctable.FieldValues.Columns.Add(fi.fieldname, typeof(DateTime));
								break;
							default:
								break;
						}

						ctable.FieldNames[i] = fi.fieldname;
						i++;
					}
				}

			}
			catch (Exception ex)
			{
				ErrorMessage = "ParseReport: Exception thrown parsing headerline: " + ex.Message;
				cputilities.Log(ErrorMessage);
				return ErrorMessage;
			}

			try
			{
				while (!call.Eof())
				{
					string table_name = call.get_field();

					if ((table_name == null) || (table_name.Length == 0))
						break;

					// Each data line starts with its table name, so rows from different tables can
					// be mixed. An unknown name stops the parsing.
					ctable = TableList.Find(t => t.TableName == table_name);
					if (ctable == null)
					{
						ErrorMessage = "ParseReport: Invalid table name found: " + table_name + " while processing data lines.";
						cputilities.Log(ErrorMessage);
						break;
					}

					DataRow drow = ctable.FieldValues.NewRow();
					string testline = "Row: ";
					// If the stream ends partway through a row, the loop exits quietly and the row
					// is still checked for trailing data.
					for (int i = 0; i < ctable.FieldCount; i++)
					{
						if (call.Eof())
							break;

						string val = call.get_field();
						if (val == null)
						{
							ErrorMessage = "ParseReport: Unexpected end of file found while loading rows.";
							cputilities.Log(ErrorMessage);
							break;
						}

						string column = ctable.FieldNames[i];
						try
						{
							// Empty values are stored as typed defaults: false, 0 or
							// DateTime.MinValue. Assigning "" to a typed column would throw.
							// String columns keep "".
							if (val.Length == 0) // Match TCP code.
							{
								switch (ctable.FieldTypes[i])
								{
									case FieldType.ftDate:
										drow[column] = DateTime.MinValue;
										break;
									case FieldType.ftBoolean:
										drow[column] = false;
										break;
									case FieldType.ftInteger:
										drow[column] = 0;
										break;
									case FieldType.ftShort:
										drow[column] = 0;
										break;
									case FieldType.ftFloat:
										drow[column] = 0;
										break;
									case FieldType.ftCurrency:
										drow[column] = 0;
										break;
									case FieldType.ftTime:
										drow[column] = DateTime.MinValue;
										break;
									default:
										drow[column] = val;
										break;
								}
							}
							else
							{
								drow[column] = val;
							}
						}
						catch (Exception ex)
						{
							ErrorMessage = "Exception caught while parsing table: " + ex.Message;
							cputilities.Log(ErrorMessage);
							break;
						}
						testline = testline + column + "=" + val + "    ";
					}

					if (ErrorMessage.Length > 0)
						break;

					// Each row must end after exactly FieldCount values. Any non-empty field after
					// them fails the row, and the row is not added.
					string remainder = call.get_field();
					if (remainder.Length != 0)
					{
						ErrorMessage = "ParseReport: Additional data found on the end of a row.";
						cputilities.Log(ErrorMessage);
						break;
					}

					ctable.FieldValues.Rows.Add(drow);
					ctable.RowCount++;
				}
			}
			catch (Exception ex)
			{
				ErrorMessage = "ParseReport: Exception thrown parsing row data: " + ex.Message;
				cputilities.Log(ErrorMessage);
			}

			return ErrorMessage;
		}
	}

	public class ProcessResult
	{
		private string _stdout;
		private string _stderr;
		private int _status;
		private string _lasterror;

		public string Stdout
		{
			get { return _stdout; }
		}

		public string Stderr
		{
			get { return _stderr; }
		}

		public int Status
		{
			get { return _status; }
		}

		public string ErrorMessage
		{
			get { return _lasterror; }
			set { _lasterror = value; }
		}

		public ProcessResult(string errormsg = "")
		{
			_lasterror = errormsg;
		}

		/// <summary>
		/// Reads the exit status (int), then stdout, then stderr, in that fixed order. Returns the
		/// status, or -1 on a null packet or a read failure. A status already read stays in Status
		/// even when a later read fails.
		/// </summary>
		public int GetProcessResult(PacketParser pkt)
		{
			if (pkt == null)
			{
				_status = -1;
				_lasterror = "GetProcessResult: PacketParser is null.";
				cputilities.Log(_lasterror);
				return _status;
			}

			try
			{
				_status = pkt.get_int();
				_stdout = pkt.get_string();
				_stderr = pkt.get_string();
			}
			catch (Exception ex)
			{
				_lasterror = "GetProcessResult: Exception thrown: " + ex.Message;
				cputilities.Log(_lasterror);
				return -1;
			}

			return _status;
		}
	}
}
