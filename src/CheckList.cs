/*
 * Shows a checkbox list of command identifiers, each displayed with a fixed caption, plus a
 * Select/Clear all box, and passes their checked states in and out through ItemsState. An item's
 * Tag holds its enabled state. A null Tag means the item is enabled. A bool Tag means it is
 * disabled: it is shown gray and unchecked, and the bool is the state it returns to. The
 * internalSwitch flag marks changes made by code, so the ItemChecked and CheckedChanged handlers
 * skip their syncing while ItemCheck routes those writes into Tag. In open-folder mode, read when
 * ItemsState is set, checking some commands also checks their linked counterparts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace SyleTia
{
    public class CheckList : UserControl
    {
        /// <summary>
        /// The getter is lazy and reports a disabled item's remembered state, not its shown box.
        /// The setter first writes every given state. In open-folder mode it then copies each
        /// handled entry to its linked commands, so links only add checks: BuildSolution true with
        /// DebugStart false ends with both checked. Commands not in the list are skipped, and in
        /// that mode the sequence is enumerated twice.
        /// </summary>
        public IEnumerable<CommandState> ItemsState
        {
            get { return listView1.Items.Cast<ListViewItem>().Select(i => new CommandState(i.Name, IsChecked(i))); }
            set
            {
                listView1.BeginUpdate();

                // isCmake is refreshed only here, so ItemChecked applies links according to the
                // mode seen at the last assignment of ItemsState.
                isCmake = OptionsProvider.IsOpenfolderMode();

                foreach (var item in value)
                    SetChecked(item.Command, item.IsHandled);

                if (isCmake)
                    foreach (var item in value)
                        if (item.IsHandled)
                            SyncCmakeItemChecked(item.Command, item.IsHandled);

                SyncAllChecked();

                listView1.EndUpdate();
            }
        }

        /// <summary>
        /// Every command that can be added needs a caption here, because AddListViewItem throws for
        /// any other identifier.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> commandText = new Dictionary<string, string>
        {
            { "Build.BuildSolution", "Build Solution" },
            { "Build.RebuildSolution", "Rebuild Solution" },
            { "Build.CleanSolution", "Clean Solution" },
            { "Build.BuildSelection", "Build Project" },
            { "Build.RebuildSelection", "Rebuild Project" },
            { "Build.CleanSelection", "Clean Project" },
            { "Build.BatchBuild", "Batch Build..." },
            { "Debug.Start", "Start Debugging..." },
            { "Build.BuildDocument", "Build Current Document" },
            { "Build.RebuildDocument", "Rebuild Current Document" },
            { "Build.CleanDocument", "Clean Current Document" }
        };

        private readonly Color disabledColor;
        /// <summary>
        /// Set around changes made by code. While it is true, ItemChecked and
        /// checkBox1_CheckedChanged return at once, and ItemCheck stores the requested state of a
        /// disabled item in its Tag.
        /// </summary>
        private bool internalSwitch;
        private bool isCmake;
        public CheckList()
        {
            InitializeComponent();
            disabledColor = SystemColors.GrayText;
        }

        /// <summary>
        /// Does nothing for an unknown command or when the item is already in the requested state.
        /// Disabling moves Checked into Tag and unchecks the item, and enabling moves it back, so
        /// disabling and re-enabling keeps the earlier choice.
        /// </summary>
        public void SetCommandEnabled(string command, bool enabled)
        {
            var i = listView1.Items.IndexOfKey(command);
            if (i == -1) return;

            var item = listView1.Items[i];
            var isSet = item.Tag == null;
            if (enabled != isSet)
            {
                // Unhooked because Tag is still set while Checked is restored, and ItemCheck would
                // force that item back to unchecked. internalSwitch keeps ItemChecked from taking
                // the change for a user's toggle and relinking the CMake commands.
                listView1.ItemCheck -= listView1_ItemCheck;
                internalSwitch = true;
                if (enabled)
                {
                    item.ForeColor = listView1.ForeColor;
                    item.Checked = (bool)item.Tag;
                    item.Tag = null;
                }
                else
                {
                    item.Tag = item.Checked;
                    item.Checked = false;
                    item.ForeColor = disabledColor;
                }
                internalSwitch = false;
                listView1.ItemCheck += listView1_ItemCheck;
            }
        }

        /// <summary>
        /// Keeps disabled items unchecked on screen by forcing every new value to Unchecked. When
        /// the change comes from code (internalSwitch set), the requested value is kept in Tag
        /// instead, so SetChecked and the select-all loop still change what IsChecked reports. A
        /// user's click on a disabled item is dropped.
        /// </summary>
        private void listView1_ItemCheck(object sender, ItemCheckEventArgs e)
        {
            // Always return from this method if the control is in design mode.
            if (this.DesignMode)
                return;

            var item = listView1.Items[e.Index];
            if (item.Tag != null)
            {
                if (internalSwitch)
                    item.Tag = e.NewValue == CheckState.Checked;
                e.NewValue = CheckState.Unchecked;
            }
        }

        private bool IsChecked(ListViewItem item)
        {
            return item.Tag == null ? item.Checked : (bool)item.Tag;
        }

        /// <summary>
        /// The item's text is the caption, and its Name is the command identifier that IndexOfKey
        /// searches. No duplicate check is made here.
        /// </summary>
        private void AddListViewItem(string command)
        {
            if (!commandText.TryGetValue(command, out var name)) throw new ArgumentOutOfRangeException("No text for the command: " + command);
            listView1.Items.Add(name).Name = command;
        }

        public void Add(IEnumerable<string> commands)
        {
            foreach (var item in commands)
                AddListViewItem(item);
        }

        /// <summary>
        /// Each of the three lookups is independent, so any subset of the per-document commands may
        /// be missing.
        /// </summary>
        public void RemoveCmakeListViewElements()
        {
            int buildDocumentElementIndex = listView1.Items.IndexOfKey("Build.BuildDocument");
            if (buildDocumentElementIndex != -1)
                listView1.Items[buildDocumentElementIndex].Remove();

            int rebuildDocumentElementIndex = listView1.Items.IndexOfKey("Build.RebuildDocument");
            if (rebuildDocumentElementIndex != -1)
                listView1.Items[rebuildDocumentElementIndex].Remove();

            int cleanDocumentElementIndex = listView1.Items.IndexOfKey("Build.CleanDocument");
            if (cleanDocumentElementIndex != -1)
                listView1.Items[cleanDocumentElementIndex].Remove();
        }

        /// <summary>
        /// Appends only the missing per-document commands at the end of the list, so repeated calls
        /// add no duplicates.
        /// </summary>
        public void AddCmakeListViewElements()
        {
            if (listView1.Items.IndexOfKey("Build.BuildDocument") == -1)
                AddListViewItem("Build.BuildDocument");
            if (listView1.Items.IndexOfKey("Build.RebuildDocument") == -1)
                AddListViewItem("Build.RebuildDocument");
            if (listView1.Items.IndexOfKey("Build.CleanDocument") == -1)
                AddListViewItem("Build.CleanDocument");
        }

        /// <summary>
        /// Returns when SyncAllChecked changed the box, so recomputing the summary does not push it
        /// back onto every item.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            if (internalSwitch) return;

            internalSwitch = true;
            // internalSwitch stays set across the loop, so ItemChecked neither re-syncs nor runs
            // the CMake links per item. A disabled item is already unchecked on screen, so
            // clearing it raises no ItemCheck: its stored state is cleared here.
            foreach (ListViewItem item in listView1.Items)
            {
                if (item.Tag != null)
                    item.Tag = checkBox1.Checked;
                item.Checked = checkBox1.Checked;
            }
            internalSwitch = false;
        }

        /// <summary>
        /// Commands not in the list are ignored. The flag stops ItemChecked from running links or
        /// the select-all sync for each write, which keeps SyncCmakeItemChecked from recursing.
        /// </summary>
        private void SetChecked(string command, bool isChecked)
        {
            var i = listView1.Items.IndexOfKey(command);
            if (i != -1)
            {
                internalSwitch = true;
                listView1.Items[i].Checked = isChecked;
                internalSwitch = false;
            }
        }

        /// <summary>
        /// The box is checked only when every effective state is true: 11 items with 10 checked
        /// gives false. An empty list counts as all checked.
        /// </summary>
        private void SyncAllChecked()
        {
            var isAllChecked = listView1.Items.Cast<ListViewItem>().Count(item => IsChecked(item)) == listView1.Items.Count;
            if (checkBox1.Checked != isAllChecked)
            {
                internalSwitch = true;
                checkBox1.Checked = isAllChecked;
                internalSwitch = false;
            }
        }

        /// <summary>
        /// Treats Build Solution, Start Debugging and Build Current Document as one group, and
        /// pairs each solution Rebuild or Clean command with its document form. The new state is
        /// copied to the partners, and other commands have no links. Because the writes go through
        /// SetChecked, a partner's change starts no further linking.
        /// </summary>
        private void SyncCmakeItemChecked(string command, bool isChecked)
        {
            switch (command)
            {
                case "Build.BuildSolution":
                    {
                        SetChecked("Debug.Start", isChecked);
                        SetChecked("Build.BuildDocument", isChecked);
                        break;
                    }
                case "Debug.Start":
                    {
                        SetChecked("Build.BuildDocument", isChecked);
                        SetChecked("Build.BuildSolution", isChecked);
                        break;
                    }
                case "Build.BuildDocument":
                    {
                        SetChecked("Debug.Start", isChecked);
                        SetChecked("Build.BuildSolution", isChecked);
                        break;
                    }
                case "Build.RebuildSolution":
                    {
                        SetChecked("Build.RebuildDocument", isChecked);
                        break;
                    }
                case "Build.CleanSolution":
                    {
                        SetChecked("Build.CleanDocument", isChecked);
                        break;
                    }
                case "Build.RebuildDocument":
                    {
                        SetChecked("Build.RebuildSolution", isChecked);
                        break;
                    }
                case "Build.CleanDocument":
                    {
                        SetChecked("Build.CleanSolution", isChecked);
                        break;
                    }
                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Handles user toggles only, since changes made by code return at internalSwitch. In
        /// open-folder mode the toggled state is copied to the linked commands before the box is
        /// recomputed, so the box counts those changes.
        /// </summary>
        private void listView1_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            // Always return from this method if the control is in design mode.
            if (this.DesignMode)
                return;

            if (internalSwitch) return;

            if (isCmake)
                SyncCmakeItemChecked(e.Item.Name, e.Item.Checked);
            SyncAllChecked();
        }

        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tableLayoutPanel1;
        private CheckBox checkBox1;
        private ListView listView1;
        private ColumnHeader columnHeader1;
        private Label label2;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Places the header label, the list filling the remaining height, and the select-all box
        /// in three rows, then wires the handlers. SetCommandEnabled temporarily unhooks the
        /// ItemCheck handler attached here.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.listView1 = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.label2 = new System.Windows.Forms.Label();
            this.tableLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.Controls.Add(this.checkBox1, 0, 2);
            this.tableLayoutPanel1.Controls.Add(this.listView1, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.label2, 0, 0);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Margin = new System.Windows.Forms.Padding(2);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.Size = new System.Drawing.Size(415, 168);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // checkBox1
            // 
            this.checkBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(3, 148);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(98, 17);
            this.checkBox1.TabIndex = 10;
            this.checkBox1.Text = "Select/Clear all";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // listView1
            // 
            this.listView1.CheckBoxes = true;
            this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(3, 16);
            this.listView1.Name = "listView1";
            this.listView1.Size = new System.Drawing.Size(409, 126);
            this.listView1.TabIndex = 11;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.listView1_ItemCheck);
            this.listView1.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.listView1_ItemChecked);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Command";
            this.columnHeader1.Width = 300;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold);
            this.label2.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.label2.Location = new System.Drawing.Point(3, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(364, 13);
            this.label2.TabIndex = 12;
            this.label2.Text = "Visual Studio commands to activate as RalleBex commands:";
            // 
            // CheckList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "CheckList";
            this.Size = new System.Drawing.Size(415, 168);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
