/*
 * Shows two CheckList controls stacked in a one-column table, with a check box between them. The
 * owning options page fills the lists through the constructor and moves command states in and out
 * through the properties. The check box decides whether the lower, per-solution list can be
 * edited.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace SyleTia
{
    /// <summary>
    /// Content of the General options page: the commands the extension may take over, and the
    /// per-solution choice of commands, which can be changed only while its box is checked.
    /// </summary>
    public class GeneralOptionsControl : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first because it creates the lists the next lines fill. The
        /// last line matches the lower list to the box once, since CheckedChanged fires only on
        /// later changes. The box starts unchecked, so the list starts disabled.
        /// </summary>
        public GeneralOptionsControl(GeneralOptionsPage page, IEnumerable<string> commands, IEnumerable<string> suoCommands)
        {
            InitializeComponent();
            commandsList.Add(commands);
            suoCommandsList.Add(suoCommands);
            suoCommandsList.Enabled = suoCheckBox.Checked;
        }

        public IEnumerable<CommandState> ItemsState
        {
            get { return commandsList.ItemsState; }
            set { commandsList.ItemsState = value; }
        }

        public IEnumerable<CommandState> SuoCommandsState
        {
            get { return suoCommandsList.ItemsState; }
            set { suoCommandsList.ItemsState = value; }
        }

        /// <summary>
        /// Enabled greys out the check box itself; IsSuoChecked is the one that decides whether the
        /// per-solution list can be edited.
        /// </summary>
        public bool IsSuoEnabled
        {
            get { return suoCheckBox.Enabled; }
            set { suoCheckBox.Enabled = value; }
        }

        /// <summary>
        /// Setting Checked to a new value raises CheckedChanged, so the per-solution list follows
        /// without another call.
        /// </summary>
        public bool IsSuoChecked
        {
            get { return suoCheckBox.Checked; }
            set { suoCheckBox.Checked = value; }
        }

        /// <summary>
        /// Both lists get the same setting, so the batch build entry stays in step between the
        /// global and per-solution choices.
        /// </summary>
        public void SetBatchBuildEnabled(bool enabled)
        {
            commandsList.SetCommandEnabled(BuildCommon.Commands.vsBatchBuild, enabled);
            suoCommandsList.SetCommandEnabled(BuildCommon.Commands.vsBatchBuild, enabled);
        }

        public void EnableCmakeControlElements()
        {
            commandsList.AddCmakeListViewElements();
        }

        public void DisableCmakeControlElements()
        {
            commandsList.RemoveCmakeListViewElements();
        }

        private void suoCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            suoCommandsList.Enabled = suoCheckBox.Checked;
        }

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tableLayoutPanel1;
        private CheckList commandsList;
        private CheckBox suoCheckBox;
        private CheckList suoCommandsList;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The middle row sizes itself to the check box, and the two lists share the rest of the
        /// height 50/50.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.commandsList = new SyleTia.CheckList();
            this.suoCheckBox = new System.Windows.Forms.CheckBox();
            this.suoCommandsList = new SyleTia.CheckList();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.commandsList, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.suoCheckBox, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.suoCommandsList, 0, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(415, 360);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // commandsList
            // 
            this.commandsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.commandsList.Name = "commandsList";
            this.commandsList.TabIndex = 0;
            // 
            // suoCheckBox
            // 
            this.suoCheckBox.AutoSize = true;
            this.suoCheckBox.Name = "suoCheckBox";
            this.suoCheckBox.TabIndex = 1;
            this.suoCheckBox.Text = "Use settings of the current solution:";
            this.suoCheckBox.UseVisualStyleBackColor = true;
            this.suoCheckBox.CheckedChanged += new System.EventHandler(this.suoCheckBox_CheckedChanged);
            // 
            // suoCommandsList
            // 
            this.suoCommandsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.suoCommandsList.Name = "suoCommandsList";
            this.suoCommandsList.TabIndex = 2;
            // 
            // GeneralOptionsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "GeneralOptionsControl";
            this.Size = new System.Drawing.Size(415, 360);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
