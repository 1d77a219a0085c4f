/*
 * Shows one read-only text window of debug data per MeshAgent, and asks that agent for more data
 * from buttons and File menu items. ShowDebugViewerForm is the entry point. It moves to the parent
 * form's UI thread, then either replaces the text of the agent's open window or creates, registers
 * and shows a new one. Closing a window removes its entry, so the next call for that agent opens a
 * fresh window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Collections;

namespace MeshServer
{
    public partial class DebugViewerForm : Form
    {
        public MainForm parent;
        public MeshAgent agent = null;
        /// <summary>
        /// Holds the open viewer for each agent and is shared by all instances. An entry lives from
        /// the window's creation until its FormClosing.
        /// </summary>
        public static Hashtable debugforms = new Hashtable();
        private static readonly object _synchronizer = new object();

        public String DebugText
        {
            get { return mainTextBox.Text; }
            // Select(0, 0) leaves the caret at the start with nothing selected after each text
            // replacement, as the constructor does for the first text.
            set { mainTextBox.Text = value; mainTextBox.Select(0, 0); }
        }

        // Thread safe & prevent the same debug window twice
        private delegate void ShowDebugViewerFormHandler(MainForm parent, string title, MeshAgent agent, string data);
        public static void ShowDebugViewerForm(MainForm parent, string title, MeshAgent agent, string data)
        {
            // When called off the UI thread, the method calls itself again through Invoke on
            // parent's thread and returns, so forms are only created and shown there.
            if (parent.InvokeRequired) { parent.Invoke(new ShowDebugViewerFormHandler(ShowDebugViewerForm), new object[] { parent, title, agent, data }); return; }
            lock (_synchronizer)
            {
                // A second call for the same agent only refreshes the text of the existing window
                // instead of opening a duplicate.
                if (debugforms.ContainsKey(agent)) { ((DebugViewerForm)debugforms[agent]).DebugText = data; return; }
                DebugViewerForm f = new DebugViewerForm(parent, title, agent, data);
                debugforms[agent] = f;
                f.Show(parent);
            }
        }

        public DebugViewerForm(MainForm parent, string title, MeshAgent agent, string data)
        {
            InitializeComponent();
            if (title != null) { this.Text = String.Format("{0} - {1}", this.Text, title); }
            this.mainTextBox.Text = data;
            this.mainTextBox.Select(0, 0);
            this.agent = agent;
            this.parent = parent;
        }

        private void refreshButton_Click(object sender, EventArgs e)
        {
            // The Refresh Info button and its menu item share this handler. Nothing is requested
            // when the form was opened without an agent.
            if (agent == null) return;
            agent.AskDebugInfo(0);
        }

        private void DebugViewerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Removing the entry lets the next ShowDebugViewerForm for this agent create a new
            // window rather than update a closed one.
            if (debugforms.ContainsKey(agent)) { debugforms.Remove(agent); }
        }

        private void refreshLogButton_Click(object sender, EventArgs e)
        {
            if (agent == null) return;
            agent.AskDebugInfo(1);
        }

        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void deleteLogToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The request is sent only after the user confirms with OK. Cancel does nothing.
            if (MessageBox.Show("Delete debug logs?", "Confirm Delete", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.OK)
            {
                agent.AskDebugInfo(2);
            }
        }
    }
}
