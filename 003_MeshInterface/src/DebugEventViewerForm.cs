/*
 * Keeps a process-wide log of the newest 200 events and shows them in a single viewer window. Any
 * thread can call the static LogEvent, which adds the entry to the shared list, notifies the open
 * viewer through OnLogEvent and, while streaming is on, appends the entry to a file. The viewer is
 * created only through ShowForm. It loads the current list and subscribes to OnLogEvent on Load,
 * then unsubscribes and clears the static instance on closing so the next ShowForm builds a new
 * one. New entries reach the list view on the UI thread via Invoke, and selecting a row shows its
 * body or header in the text box.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.IO;

namespace MeshInterface
{
	/// <summary>
	/// Summary description for DebugEventViewerForm.
	/// </summary>
	public class DebugEventViewerForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private MenuStrip mainMenuStrip;
		private ToolStripMenuItem fileToolStripMenuItem;
		private ToolStripMenuItem closeToolStripMenuItem;
		private StatusStrip mainStatusStrip;
		private ToolStripStatusLabel mainToolStripStatusLabel;
		private ToolStripSeparator toolStripMenuItem2;
		private ToolStripMenuItem clearEventsToolStripMenuItem;
		private ToolStripMenuItem streamToFileToolStripMenuItem;
		private SaveFileDialog saveFileDialog;
		private SplitContainer splitContainer1;
		private ListView eventListView;
		private ColumnHeader columnHeader1;
		private TextBox eventTextBox;
		private ColumnHeader columnHeader2;
		private ImageList circleImageList;
		private ColumnHeader columnHeader3;

		/// <summary>
		/// LogEventClass
		/// </summary>
		public class LogEventClass
		{
			/// <summary>
			/// Maps each EventType value, used as the index, to an image in circleImageList.
			/// Information, Event and CallCompleted get 0 (green), Warning and CallWarning get 1
			/// (yellow), Error and CallFailed get 2 (red), and CallAttempt gets 4 (gray circle).
			/// </summary>
			private static int[] iconarray = { 0, 0, 1, 2, 4, 0, 1, 2 };

			/// <summary>
			/// LogEventClass
			/// </summary>
			public LogEventClass(EventType eventType, string header, string body) {
				// The timestamp is local time taken when the entry is built, not when it is
				// displayed.
				this.time = DateTime.Now; 
				this.type = eventType; 
				this.header = header; 
				this.body = body; 
			}
			public DateTime time;
			public EventType type;
			public string header;
			public string body;

			/// <summary>
			/// ToLogFileString
			/// </summary>
			public String ToLogFileString()
			{
				// Each entry is written as "--- time:type:header" plus CRLF, followed by the body
				// on its own line only when there is one. For example, a Warning with header "x"
				// and no body writes "--- <time>:Warning:x".
				if (body == null) return String.Format("--- {0}:{1}:{2}\r\n", time.ToLongTimeString(), type.ToString(), header);
				return String.Format("--- {0}:{1}:{2}\r\n{3}\r\n", time.ToLongTimeString(), type.ToString(), header, body);
			}

			/// <summary>
			/// GetIcon
			/// </summary>
			public int GetIcon() {
				// The type is used directly as an array index, so any EventType value outside 0 to
				// 7 throws.
				return iconarray[((int) type)];
			}
		}

		/// <summary>
		/// Shared buffer holding the newest entry first, capped at 200 entries; insertion, trimming
		/// and RefreshData all take this lock.
		/// </summary>
		private static ArrayList events = new ArrayList();
		/// <summary>
		/// The single open viewer, or null when no viewer is open.
		/// </summary>
		private static DebugEventViewerForm eventDebugForm = null;
		/// <summary>
		/// Non-null exactly while streaming to a file; the menu handler opens and closes it.
		/// </summary>
		private static System.IO.FileStream OutputFileStream = null; 
		/// <summary>
		/// Uses this class's private EventHandler delegate, which passes the LogEventClass itself
		/// rather than the System.EventHandler arguments.
		/// </summary>
		private static event EventHandler OnLogEvent;

		/// <summary>
		/// LogEvent
		/// </summary>
		public static void LogEvent(object obj, EventType eventType, string header) {
			LogEvent(obj, eventType, header, null);
		}

		/// <summary>
		/// LogEvent
		/// </summary>
		public static void LogEvent(object obj, EventType eventType, string header, string body) {
			LogEventClass info;

			info = new LogEventClass(eventType, header, body);
			// Inserting at index 0 keeps the newest entry first. The trim removes from index 200,
			// so once a 201st entry arrives the oldest one is dropped.
			lock (events)
			{
				events.Insert(0, info);
				while (events.Count > 200) events.RemoveAt(200);
			}

			// Exceptions thrown by the subscriber are swallowed so that logging never fails the
			// caller.
			if (OnLogEvent != null) { 
				try {
					OnLogEvent(info); 
				} catch (Exception) { }
			}

			if (OutputFileStream != null) {
				// Each entry is UTF-8 encoded and flushed immediately so the file keeps pace with
				// the log.
				byte[] bifs = System.Text.Encoding.UTF8.GetBytes(info.ToLogFileString());
				OutputFileStream.Write(bifs, 0, bifs.Length);
				OutputFileStream.Flush();
			}
		}

		/// <summary>
		/// ObjectToString
		/// </summary>
		public static string ObjectToString(string ident, object o)
		{
			// Builds a readable dump recursively. ident is the indentation prefix and grows by two
			// spaces at each nesting level.
			System.Type objType;
			int i;
			StringBuilder sb;
			String str;

			if (o == null) return "Null";
			objType = o.GetType();
			// Generic types, primitives and enums print their ToString, and strings print in
			// quotes.
			if (objType.IsGenericType) { return o.ToString(); }
			if (objType.IsPrimitive) { return o.ToString(); }
			if (objType.IsEnum) { return o.ToString(); }
			if (objType == typeof(string)) { return "\"" + o.ToString() + "\""; }
			// Byte, int and uint arrays print on one line, so new byte[] {1, 2} gives "ARRAY { 1,2
			// }". Any other array lists each element on its own indented line.
			if ((objType == typeof(byte[])) || (objType == typeof(int[])) || (objType == typeof(uint[])))
			{
				str = "ARRAY { ";
				Array array = (Array)o;
				for (i = 0; i < array.GetLength(0); i++)
				{
					if (i != 0) { str += ","; }
					str += array.GetValue(i).ToString();
				}
				str += " }";
				return str;
			}
			else if (objType.IsArray)
			{
				str = "ARRAY\r\n";
				str += ident + "{\r\n";
				Array array = (Array)o;
				for (i = 0; i < array.GetLength(0); i++)
				{
					str += ObjectToString(ident + "  ", array.GetValue(i)) + "\r\n";
				}
				str += ident + "}";
				return str;
			}
			else
			{
				// Any other object prints its public fields, then its public properties. A
				// property whose getter throws, or that needs index parameters, prints "(???)".
				sb = new StringBuilder();
				sb.AppendFormat("CLASS \"{0}\"\r\n{1}", objType.Name, ident);
				sb.Append("{\r\n");
				foreach (FieldInfo info in objType.GetFields())
				{
					sb.AppendFormat("{0}  {1} = {2}\r\n", ident, info.Name, ObjectToString(ident + "  ", info.GetValue(o)));
				}
				foreach (PropertyInfo info in objType.GetProperties())
				{
					try
					{
						sb.AppendFormat("{0}  {1} = {2}\r\n", ident, info.Name, ObjectToString(ident + "  ", info.GetValue(o, null)));
					}
					catch (System.Reflection.TargetInvocationException)
					{
						sb.AppendFormat("{0}  {1} = (???)\r\n", ident, info.Name);
					}
					catch (System.Reflection.TargetParameterCountException)
					{
						sb.AppendFormat("{0}  {1} = (???)\r\n", ident, info.Name);
					}
				}
				sb.Append(ident).Append("}");
				return sb.ToString();
			}
		}

		/// <summary>
		/// ShowForm
		/// </summary>
		public static void ShowForm() {
			// Only one viewer exists at a time, so a second call brings the open one forward.
			if (eventDebugForm != null)	{
				eventDebugForm.Activate();
				return;
			}
			eventDebugForm = new DebugEventViewerForm();
			eventDebugForm.Show();
		}

		/// <summary>
		/// The constructor is private so that instances come only from ShowForm.
		/// </summary>
		private DebugEventViewerForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Wired to the File menu's Close item.
		/// </summary>
		private void okButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// RefreshData
		/// </summary>
		public void RefreshData() {
			ListViewItem item;
			ArrayList items = new ArrayList();

			// Rebuilds the view from the shared list. Rows are built under the lock and added in
			// one AddRange between BeginUpdate and EndUpdate, avoiding a repaint for every row.
			eventListView.BeginUpdate();
			eventListView.Items.Clear();

			lock (events) {
				foreach (LogEventClass entry in events) {
					item = new ListViewItem(new string[] { entry.time.ToLongTimeString(), entry.type.ToString(), entry.header }, entry.GetIcon());
					item.Tag = entry;
					items.Add(item);
				}
			}

			eventListView.Items.AddRange((ListViewItem[])items.ToArray(typeof(ListViewItem)));
			eventListView.EndUpdate();
		}

		/// <summary>
		/// This is also the signature that InfoLogEventSink passes to Invoke, so InfoLogEventSinkEx
		/// runs on the form's UI thread. Invoke makes the logging thread wait until that call
		/// finishes.
		/// </summary>
		private delegate void EventHandler(LogEventClass e);

		/// <summary>
		/// InfoLogEventSink
		/// </summary>
		public void InfoLogEventSink(LogEventClass e) { this.Invoke(new EventHandler(InfoLogEventSinkEx), new object[] { e }); }

		/// <summary>
		/// InfoLogEventSinkEx
		/// </summary>
		public void InfoLogEventSinkEx(LogEventClass e)
		{
			ListViewItem item;

			// Inserts the new row at the top and trims the view to 200 rows, the same cap as the
			// shared list.
			try
			{
				lock (eventListView)
				{
					item = new ListViewItem(new string[] { e.time.ToLongTimeString(), e.type.ToString(), e.header }, e.GetIcon());
					item.Tag = e;
					eventListView.Items.Insert(0, item);

					while (eventListView.Items.Count > 200) { eventListView.Items.RemoveAt(200); }
				}
			}
			catch (System.InvalidOperationException)
			{
				// Eat exception is control is not yet loaded
			}
		}

		/// <summary>
		/// EventType
		/// </summary>
		public enum EventType : int {
			/// <summary>
			/// These values index iconarray, so their order and numbering must stay matched with
			/// that array.
			/// </summary>
			Information = 0,
			Event = 1,
			Warning = 2,
			Error = 3,
			CallAttempt = 4,
			CallCompleted = 5,
			CallWarning = 6,
			CallFailed = 7
		}

		private void EventDebugForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			// Remove links to parent events
			OnLogEvent -= new EventHandler(InfoLogEventSink);
			// Clearing the instance lets the next ShowForm call create a fresh form.
			eventDebugForm = null;
		}

		private void EventDebugForm_Load(object sender, System.EventArgs e)
		{
			// Filter name in window title
			this.Text = MeshUtils.FilterStr(this.Text);

			// List all current events
			RefreshData();

			// Setup event tracking
			OnLogEvent += new EventHandler(InfoLogEventSink);
		}

		private void clearEventsToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			// Also clears the shared buffer, so every later viewer starts empty; any file already
			// written is left untouched.
			eventListView.Items.Clear();
			events.Clear();
			eventTextBox.Clear();
		}

		private void streamToFileToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			// A single menu item toggles streaming: it closes the file if one is open, and
			// otherwise asks for a path.
			if (OutputFileStream != null) 
			{
				// Close the existing stream and stop streaming to a file
				OutputFileStream.Close();
				OutputFileStream = null;
			}
			else
			{
				// Start streaming to a file
				if (saveFileDialog.ShowDialog(this) == DialogResult.OK)
				{
					// FileMode.Create replaces any existing file with the same name.
					OutputFileStream = new System.IO.FileStream(saveFileDialog.FileName, FileMode.Create);
				}
			}
		}

		private void fileToolStripMenuItem_DropDownOpening(object sender, System.EventArgs e)
		{
			// Updates the check mark each time the File menu opens.
			streamToFileToolStripMenuItem.Checked = (OutputFileStream != null);
		}

		private void eventListView_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			eventTextBox.Clear();
			if (eventListView.SelectedItems.Count == 0) return;
			DebugEventViewerForm.LogEventClass ev = (DebugEventViewerForm.LogEventClass)eventListView.SelectedItems[0].Tag;
			// Events that have no body show their header instead.
			if (ev.body == null) { eventTextBox.Text = ev.header; } else { eventTextBox.Text = ev.body; }
		}

		private void eventTextBox_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// Ctrl+A selects all of the event text, and marking the key handled stops any further
			// processing of it.
			if ((e.Control) && (e.KeyCode == Keys.A)) { e.Handled = true; eventTextBox.SelectAll(); }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Designer components are disposed only on an explicit Dispose call, not from the
			// finalizer.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DebugEventViewerForm));
			this.mainMenuStrip = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clearEventsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.streamToFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.closeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.mainStatusStrip = new System.Windows.Forms.StatusStrip();
			this.mainToolStripStatusLabel = new System.Windows.Forms.ToolStripStatusLabel();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.splitContainer1 = new System.Windows.Forms.SplitContainer();
			this.eventListView = new System.Windows.Forms.ListView();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.circleImageList = new System.Windows.Forms.ImageList(this.components);
			this.eventTextBox = new System.Windows.Forms.TextBox();
			this.mainMenuStrip.SuspendLayout();
			this.mainStatusStrip.SuspendLayout();
			this.splitContainer1.Panel1.SuspendLayout();
			this.splitContainer1.Panel2.SuspendLayout();
			this.splitContainer1.SuspendLayout();
			this.SuspendLayout();
			// 
			// mainMenuStrip
			// 
			this.mainMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem});
			resources.ApplyResources(this.mainMenuStrip, "mainMenuStrip");
			this.mainMenuStrip.Name = "mainMenuStrip";
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.clearEventsToolStripMenuItem,
            this.streamToFileToolStripMenuItem,
            this.toolStripMenuItem2,
            this.closeToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			resources.ApplyResources(this.fileToolStripMenuItem, "fileToolStripMenuItem");
			this.fileToolStripMenuItem.DropDownOpening += new System.EventHandler(this.fileToolStripMenuItem_DropDownOpening);
			// 
			// clearEventsToolStripMenuItem
			// 
			this.clearEventsToolStripMenuItem.Name = "clearEventsToolStripMenuItem";
			resources.ApplyResources(this.clearEventsToolStripMenuItem, "clearEventsToolStripMenuItem");
			this.clearEventsToolStripMenuItem.Click += new System.EventHandler(this.clearEventsToolStripMenuItem_Click);
			// 
			// streamToFileToolStripMenuItem
			// 
			this.streamToFileToolStripMenuItem.Name = "streamToFileToolStripMenuItem";
			resources.ApplyResources(this.streamToFileToolStripMenuItem, "streamToFileToolStripMenuItem");
			this.streamToFileToolStripMenuItem.Click += new System.EventHandler(this.streamToFileToolStripMenuItem_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
			// 
			// closeToolStripMenuItem
			// 
			this.closeToolStripMenuItem.Name = "closeToolStripMenuItem";
			resources.ApplyResources(this.closeToolStripMenuItem, "closeToolStripMenuItem");
			this.closeToolStripMenuItem.Click += new System.EventHandler(this.okButton_Click);
			// 
			// mainStatusStrip
			// 
			this.mainStatusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mainToolStripStatusLabel});
			resources.ApplyResources(this.mainStatusStrip, "mainStatusStrip");
			this.mainStatusStrip.Name = "mainStatusStrip";
			// 
			// mainToolStripStatusLabel
			// 
			this.mainToolStripStatusLabel.Name = "mainToolStripStatusLabel";
			resources.ApplyResources(this.mainToolStripStatusLabel, "mainToolStripStatusLabel");
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.DefaultExt = "txt";
			resources.ApplyResources(this.saveFileDialog, "saveFileDialog");
			// 
			// splitContainer1
			// 
			resources.ApplyResources(this.splitContainer1, "splitContainer1");
			this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			this.splitContainer1.Name = "splitContainer1";
			// 
			// splitContainer1.Panel1
			// 
			this.splitContainer1.Panel1.Controls.Add(this.eventListView);
			// 
			// splitContainer1.Panel2
			// 
			this.splitContainer1.Panel2.Controls.Add(this.eventTextBox);
			// 
			// eventListView
			// 
			this.eventListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
			resources.ApplyResources(this.eventListView, "eventListView");
			this.eventListView.FullRowSelect = true;
			this.eventListView.GridLines = true;
			this.eventListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.eventListView.MultiSelect = false;
			this.eventListView.Name = "eventListView";
			this.eventListView.SmallImageList = this.circleImageList;
			this.eventListView.UseCompatibleStateImageBehavior = false;
			this.eventListView.View = System.Windows.Forms.View.Details;
			this.eventListView.SelectedIndexChanged += new System.EventHandler(this.eventListView_SelectedIndexChanged);
			// 
			// columnHeader1
			// 
			resources.ApplyResources(this.columnHeader1, "columnHeader1");
			// 
			// columnHeader2
			// 
			resources.ApplyResources(this.columnHeader2, "columnHeader2");
			// 
			// columnHeader3
			// 
			resources.ApplyResources(this.columnHeader3, "columnHeader3");
			// 
			// circleImageList
			// 
			this.circleImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("circleImageList.ImageStream")));
			this.circleImageList.TransparentColor = System.Drawing.Color.Transparent;
			this.circleImageList.Images.SetKeyName(0, "GreenCircle.bmp");
			this.circleImageList.Images.SetKeyName(1, "YellowCircle.bmp");
			this.circleImageList.Images.SetKeyName(2, "RedCircle.bmp");
			this.circleImageList.Images.SetKeyName(3, "GrayBlock.png");
			this.circleImageList.Images.SetKeyName(4, "GrayCircle.bmp");
			// 
			// eventTextBox
			// 
			resources.ApplyResources(this.eventTextBox, "eventTextBox");
			this.eventTextBox.Name = "eventTextBox";
			this.eventTextBox.ReadOnly = true;
			this.eventTextBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.eventTextBox_KeyDown);
			// 
			// DebugEventViewerForm
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.splitContainer1);
			this.Controls.Add(this.mainStatusStrip);
			this.Controls.Add(this.mainMenuStrip);
			this.MainMenuStrip = this.mainMenuStrip;
			this.Name = "DebugEventViewerForm";
			this.Load += new System.EventHandler(this.EventDebugForm_Load);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EventDebugForm_FormClosing);
			this.mainMenuStrip.ResumeLayout(false);
			this.mainMenuStrip.PerformLayout();
			this.mainStatusStrip.ResumeLayout(false);
			this.mainStatusStrip.PerformLayout();
			this.splitContainer1.Panel1.ResumeLayout(false);
			this.splitContainer1.Panel2.ResumeLayout(false);
			this.splitContainer1.Panel2.PerformLayout();
			this.splitContainer1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
