namespace CB_Alfresco_Lib.Dialogs
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using CB_Alfresco_Lib.Alfresco;
    using GALRANIA.Common;
    using GALRANIA.Common.Controls;
    using GALRANIA.Interfaces;

    /// <summary>
    /// The export setup dialog. Connect fills the server lists (folders, content types, aspects and
    /// the index fields to map); while not connected the repository, content type, aspects and
    /// mapping keep the values that were set.
    /// </summary>
    internal class SetupDialog : Form
    {
        private readonly string m_LogDirectory;
        private readonly IDictionary<string, string> m_ReleaseData;
        private readonly List<ICbExporter> m_Exporters;
        private readonly string[] m_Labels;
        private AlfrescoConnector m_Connector;
        private bool m_Connected, m_ConnectOnShow, m_Filling;
        private Guid m_FileType;
        private string m_ContentType = string.Empty;
        private string[] m_AspectIds = new string[0];
        private Dictionary<string, string> m_Mapping = new Dictionary<string, string>();

        private readonly TextBox m_Url, m_UserName, m_Password, m_Repository, m_DocumentName, m_DateFormat;
        private readonly ComboBox m_Authorization, m_FileTypes, m_Description, m_ContentTypes;
        private readonly CheckedComboBox m_Tls;
        private readonly NumericUpDown m_Timeout, m_ChunkSize;
        private readonly CheckBox m_NoChunk, m_CheckOut, m_Log;
        private readonly TreeView m_Folders;
        private readonly CheckedListBox m_Aspects;
        private readonly DataGridView m_Grid;
        private readonly Button m_Settings;

        internal SetupDialog(string version, string logDirectory, bool log, List<ICbExporter> exporters, ICbJob job, IDictionary<string, string> releaseData, ICbApplication licenseData)
        {
            m_LogDirectory = logDirectory;
            m_ReleaseData = releaseData;
            // Only document converters are listed, and m_FileTypes holds their names in the same
            // order, so a combo index is also an index into m_Exporters.
            m_Exporters = exporters.Where(x => x.IsDocumentConverter).ToList();
            m_Labels = job.IndexFields.Select(x => x.Label).ToArray();

            Text = "Alfresco Export Setup " + version;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(840, 605);

            // server, left column
            m_Url = Add(new TextBox(), 110, Row(0), 290, "URL:");
            m_UserName = Add(new TextBox(), 110, Row(1), 290, "User name:");
            m_Password = Add(new TextBox { PasswordChar = '*' }, 110, Row(2), 290, "Password:");
            m_Authorization = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 110, Row(3), 290, "Authorization:");
            m_Authorization.Items.AddRange(new object[] { AuthorizationMode.Ticket, AuthorizationMode.BasicAuthentication });
            m_Tls = Add(new CheckedComboBox(), 110, Row(4), 290, "TLS versions:");
            m_Tls.Items.AddRange(new object[] { "SSL 3.0", "TLS 1.0", "TLS 1.1", "TLS 1.2", "TLS 1.3" });
            // The upper bound keeps the (int) casts in Timeout and ChunkSize from overflowing.
            m_Timeout = Add(new NumericUpDown { Maximum = int.MaxValue }, 110, Row(5), 100, "Timeout (s):");
            m_ChunkSize = Add(new NumericUpDown { Maximum = int.MaxValue }, 110, Row(6), 100, "Chunk size:");
            m_NoChunk = Add(new CheckBox { Text = "No chunk" }, 230, Row(6), 100);
            m_NoChunk.CheckedChanged += (s, e) => m_ChunkSize.Enabled = !m_NoChunk.Checked;
            Add("Connect", 110, Row(7), 100, (s, e) => Connect());
            m_Repository = Add(new TextBox { ReadOnly = true }, 110, Row(8), 290, "Repository:");
            m_Folders = Add(new TreeView { HideSelection = false, Height = 300 }, 10, Row(9), 390);
            m_Folders.BeforeExpand += (s, e) =>
            {
                // A single child with no Tag is the placeholder from AddFolders, so the children
                // are loaded only once, on the first expand.
                if (1 == e.Node.Nodes.Count && null == e.Node.Nodes[0].Tag)
                    Try(() => AddFolders(e.Node.Nodes, m_Connector.GetFolders((Folder)e.Node.Tag)));
            };
            // Nodes without a Folder tag leave the repository text unchanged.
            m_Folders.AfterSelect += (s, e) => m_Repository.Text = (e.Node.Tag as Folder)?.Path ?? m_Repository.Text;

            // export, right column
            m_FileTypes = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 520, Row(0), 225, "File type:");
            m_FileTypes.Items.AddRange(m_Exporters.Select(x => x.Name).ToArray());
            m_Settings = Add("Settings...", 750, Row(0), 80, (s, e) => Try(() => m_Exporters[m_FileTypes.SelectedIndex].Setup(m_ReleaseData, new List<ICbDocument>())));
            m_Settings.Enabled = false;
            // Settings is enabled only when an exporter is selected and it is customizable.
            m_FileTypes.SelectedIndexChanged += (s, e) => m_Settings.Enabled = 0 <= m_FileTypes.SelectedIndex && m_Exporters[m_FileTypes.SelectedIndex].IsCustomizable;
            m_DocumentName = Add(new TextBox(), 520, Row(1), 280, "Document name:");
            Add(">", 805, Row(1), 25, (s, e) => Utilities.ShowMenu(this, (Control)s, EvaluateDocumentName.Instance.Menu(m_DocumentName)));
            m_DateFormat = Add(new TextBox(), 520, Row(2), 280, "Date format:");
            Add(">", 805, Row(2), 25, (s, e) => Utilities.ShowMenu(this, (Control)s, EvaluateDateFormat.Instance.Menu(m_DateFormat)));
            m_Description = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 520, Row(3), 310, "Description:");
            m_Description.Items.Add("(none)");
            m_Description.Items.AddRange(m_Labels);
            m_ContentTypes = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 520, Row(4), 310, "Content type:");
            m_ContentTypes.SelectedIndexChanged += (s, e) =>
            {
                // Uses the current grid as the mapping to keep, so labels survive a change of
                // content type for fields that are still present.
                if (!m_Filling)
                    Try(() => RebuildGrid(IndexFieldMapping, CheckedAspects(null)));
            };
            m_Aspects = Add(new CheckedListBox { CheckOnClick = true, Height = 80, IntegralHeight = false }, 520, Row(5), 310, "Aspects:");
            m_Aspects.ItemCheck += (s, e) =>
            {
                if (!m_Filling)
                    Try(() => RebuildGrid(IndexFieldMapping, CheckedAspects(e)));
            };
            Add(new Label { Text = "Index fields:" }, 420, 240, 100);
            m_Grid = Add(new DataGridView { Height = 270, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill }, 420, 258, 410);
            m_Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Alfresco field", ReadOnly = true, FillWeight = 150 });
            var column = new DataGridViewComboBoxColumn { HeaderText = "Express field" };
            // The empty item lets a cell have no label; such rows are left out of
            // IndexFieldMapping.
            column.Items.Add(string.Empty);
            column.Items.AddRange(m_Labels);
            m_Grid.Columns.Add(column);
            // Commits a combo box choice at once, so IndexFieldMapping sees it even while the cell
            // is still being edited.
            m_Grid.CurrentCellDirtyStateChanged += (s, e) => m_Grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            m_CheckOut = Add(new CheckBox { Text = "Check out" }, 420, 536, 90);
            m_Log = Add(new CheckBox { Text = "Log", Checked = log }, 520, 536, 60);
            Add("Log folder...", 590, 536, 100, (s, e) => Try(() => Utilities.Explore(m_LogDirectory)));

            Add("Activate...", 10, 570, 90, (s, e) => ShowActivation());
            AcceptButton = Add(new Button { Text = "OK", DialogResult = DialogResult.OK }, 660, 570, 80);
            CancelButton = Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel }, 750, 570, 80);

            // Connects only after the form is shown, so the wait cursor and any error box belong
            // to a visible window.
            Shown += (s, e) =>
            {
                if (m_ConnectOnShow)
                    Connect();
            };
            // The connection lives only as long as the dialog.
            FormClosed += (s, e) => m_Connector?.Close();
        }

        internal string Url { get => m_Url.Text; set => m_Url.Text = value; }
        internal string UserName { get => m_UserName.Text; set => m_UserName.Text = value; }
        internal string Password { get => m_Password.Text; set => m_Password.Text = value; }
        internal AuthorizationMode Authorization { get => (AuthorizationMode)m_Authorization.SelectedItem; set => m_Authorization.SelectedItem = value; }
        internal TlsVersion SslAllowedVersions { get => (TlsVersion)m_Tls.ListChecked(); set => m_Tls.CheckList((int)value); }
        internal bool NoChunk { get => m_NoChunk.Checked; set => m_NoChunk.Checked = value; }
        internal int ChunkSize { get => (int)m_ChunkSize.Value; set => m_ChunkSize.Value = value; }
        internal int Timeout { get => (int)m_Timeout.Value; set => m_Timeout.Value = value; }
        internal bool CheckOut { get => m_CheckOut.Checked; set => m_CheckOut.Checked = value; }
        internal string Repository { get => m_Repository.Text; set => m_Repository.Text = value; }
        internal string DocumentName { get => m_DocumentName.Text; set => m_DocumentName.Text = value; }
        internal string DateFormat { get => m_DateFormat.Text; set => m_DateFormat.Text = value; }
        internal bool Connected => m_Connected;
        internal bool Log => m_Log.Checked;

        internal Guid FileType
        {
            // An id with no matching exporter leaves no item selected, and the stored id is
            // returned, so it keeps its value through the dialog.
            get => m_FileTypes.SelectedIndex < 0 ? m_FileType : m_Exporters[m_FileTypes.SelectedIndex].Id;
            set
            {
                m_FileType = value;
                m_FileTypes.SelectedIndex = m_Exporters.FindIndex(x => x.Id == value);
            }
        }

        /// <summary>
        /// "" is none, else one of the job's index field labels.
        /// </summary>
        internal string Description
        {
            // Item 0 is "(none)", so labels are shifted by one: with labels {"A", "B"}, item 2 is
            // "B".
            get => m_Description.SelectedIndex <= 0 ? string.Empty : m_Labels[m_Description.SelectedIndex - 1];
            // An unknown value gives IndexOf -1, so item 0, "(none)", is selected.
            set => m_Description.SelectedIndex = Array.IndexOf(m_Labels, value) + 1;
        }

        internal string ContentType
        {
            get => m_Connected ? (m_ContentTypes.SelectedItem?.ToString() ?? string.Empty) : m_ContentType;
            // Only one of the three values changes; Apply takes all three, so the others are
            // passed through as they are.
            set => Apply(value, AspectIds, IndexFieldMapping);
        }

        internal string[] AspectIds
        {
            get => m_Connected ? CheckedAspects(null).Select(x => x.Id).ToArray() : m_AspectIds;
            set => Apply(ContentType, value, IndexFieldMapping);
        }

        /// <summary>
        /// Alfresco index field id -> job index field label, only the fields given a label.
        /// </summary>
        internal Dictionary<string, string> IndexFieldMapping
        {
            // Rows with an empty label are left out; the row ids are unique because RebuildGrid
            // groups the fields by id.
            get => m_Connected ? m_Grid.Rows.Cast<DataGridViewRow>().Where(x => !string.IsNullOrEmpty(x.Cells[1].Value as string)).ToDictionary(x => (string)x.Tag, x => (string)x.Cells[1].Value) : m_Mapping;
            set => Apply(ContentType, AspectIds, value);
        }

        internal DialogResult ShowDialog(bool connected)
        {
            m_ConnectOnShow = connected;
            return ShowDialog();
        }

        /// <summary>
        /// Stores the activation code as typed (formatted) and tells whether it is accepted.
        /// </summary>
        internal static bool Activate(string code)
        {
            // The code is saved before it is checked, so even a code that is not accepted is
            // stored.
            ExportConnectorSettings.Instance.ActivationCode = Utilities.Format(code);
            ExportConnectorSettings.Instance.Save();
            return ExportConnectorSettings.Instance.CheckActivated();
        }

        private static int Row(int row)
        {
            // Rows are 28 pixels apart from a 12 pixel top margin: Row(9) is 264.
            return 12 + 28 * row;
        }

        private T Add<T>(T control, int x, int y, int width, string label = null) where T : Control
        {
            if (null != label)
                Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x - 100, y + 3) });
            control.Location = new Point(x, y);
            control.Width = width;
            Controls.Add(control);
            return control;
        }

        private Button Add(string text, int x, int y, int width, EventHandler click)
        {
            var button = Add(new Button { Text = text }, x, y, width);
            button.Click += click;
            return button;
        }

        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // Every error is shown in a message box and not passed on, so a failed step leaves
                // the dialog open.
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void Connect()
        {
            // The getters read the controls while connected, so the current values are taken
            // before the lists are cleared, or they would be lost.
            string contentType = ContentType, repository = Repository;
            string[] aspectIds = AspectIds;
            Dictionary<string, string> mapping = IndexFieldMapping;
            m_Connected = false;
            m_Folders.Nodes.Clear();
            m_ContentTypes.Items.Clear();
            m_Aspects.Items.Clear();
            m_Grid.Rows.Clear();
            // Stores the values while m_Connected is false, so a failed connection leaves the
            // dialog holding what was set before.
            Apply(contentType, aspectIds, mapping);
            m_Connector?.Close();
            m_Connector = null;
            Try(() =>
            {
                using (new WaitCursor(this))
                {
                    m_Connector = new AlfrescoConnector();
                    m_Connector.Open(Log ? m_LogDirectory : string.Empty, new Uri(Url), UserName, Password, Authorization, SslAllowedVersions, Timeout);
                    AddFolders(m_Folders.Nodes, m_Connector.GetFolders(null));
                    m_ContentTypes.Items.AddRange(m_Connector.GetContentTypes());
                    m_Aspects.Items.AddRange(m_Connector.GetAspects());
                    // Set only when every server list has loaded; an exception before this keeps
                    // the dialog disconnected.
                    m_Connected = true;
                    SelectFolder(repository);
                    // Connected now, so this second call selects the stored content type and
                    // aspects in the filled lists and rebuilds the grid.
                    Apply(contentType, aspectIds, mapping);
                }
            });
        }

        /// <summary>
        /// Each folder node gets an empty child so it can be expanded; expanding loads the real ones.
        /// </summary>
        private static void AddFolders(TreeNodeCollection nodes, Folder[] folders)
        {
            nodes.Clear();
            foreach (var folder in folders)
                nodes.Add(new TreeNode(folder.Name, new[] { new TreeNode() }) { Tag = folder });
        }

        private void SelectFolder(string path)
        {
            TreeNode node = null;
            foreach (var name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Expanding runs BeforeExpand, which loads the real children, so each level is
                // expanded before its children are searched.
                node?.Expand();
                node = (null == node ? m_Folders.Nodes : node.Nodes).Cast<TreeNode>().FirstOrDefault(x => x.Text == name);
                // A path part with no matching folder leaves the selection as it was; an empty
                // path selects nothing.
                if (null == node)
                    return;
            }
            m_Folders.SelectedNode = node;
        }

        private void Apply(string contentType, string[] aspectIds, Dictionary<string, string> mapping)
        {
            m_ContentType = contentType ?? string.Empty;
            m_AspectIds = aspectIds ?? new string[0];
            m_Mapping = mapping ?? new Dictionary<string, string>();
            if (!m_Connected)
                return;
            // Selecting and checking in code would raise the change handlers; m_Filling stops them
            // so the grid is rebuilt once, below.
            m_Filling = true;
            m_ContentTypes.SelectedItem = m_ContentTypes.Items.Cast<object>().FirstOrDefault(x => x.ToString() == m_ContentType);
            for (int i = 0; i < m_Aspects.Items.Count; ++i)
                m_Aspects.SetItemChecked(i, m_AspectIds.Contains(((Aspect)m_Aspects.Items[i]).Id));
            m_Filling = false;
            RebuildGrid(m_Mapping, CheckedAspects(null));
        }

        /// <summary>
        /// The checked aspects, taking the pending change of an ItemCheck event into account.
        /// </summary>
        private Aspect[] CheckedAspects(ItemCheckEventArgs change)
        {
            // ItemCheck is raised before the item's state changes, so the changed item uses
            // NewValue and the others their current state.
            return m_Aspects.Items.Cast<Aspect>().Where((x, i) => null != change && i == change.Index ? CheckState.Checked == change.NewValue : m_Aspects.GetItemChecked(i)).ToArray();
        }

        /// <summary>
        /// One row per writable index field of the content type and the aspects; a field keeps its
        /// label from keep when the job still has it.
        /// </summary>
        private void RebuildGrid(Dictionary<string, string> keep, Aspect[] aspects)
        {
            m_Grid.Rows.Clear();
            var type = m_ContentTypes.SelectedItem as ContentType;
            if (null == type)
                return;
            var fields = new List<IndexField>(m_Connector.GetIndexFields(type.Xml, true));
            foreach (var aspect in aspects)
                fields.AddRange(m_Connector.GetIndexFields(aspect.Xml, true));
            // A field id that occurs in both the content type and an aspect gets one row, from the
            // first occurrence; the content type's fields come first.
            foreach (var field in fields.GroupBy(x => x.Id).Select(x => x.First()))
            {
                keep.TryGetValue(field.Id, out string label);
                // A stored label the job no longer has is dropped. Tag keeps the id that
                // IndexFieldMapping uses as the key.
                m_Grid.Rows[m_Grid.Rows.Add(field.Name + " (" + field.Id + ")", m_Labels.Contains(label) ? label : string.Empty)].Tag = field.Id;
            }
        }

        private void ShowActivation()
        {
            using (var form = new Form { Text = "Activate", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(400, 110) })
            {
                var code = new TextBox { Text = ExportConnectorSettings.Instance.ActivationCode, Bounds = new Rectangle(110, 40, 280, 20) };
                var copy = new Button { Text = "Copy", Bounds = new Rectangle(310, 8, 80, 23) };
                copy.Click += (s, e) => Utilities.ToClipboard(ExportConnectorSettings.Instance.ExpressId);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(220, 77, 80, 23) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(310, 77, 80, 23) };
                form.Controls.AddRange(new Control[] {
                    new Label { Text = "Express ID:", AutoSize = true, Location = new Point(10, 13) },
                    new TextBox { Text = ExportConnectorSettings.Instance.ExpressId, ReadOnly = true, Bounds = new Rectangle(110, 10, 190, 20) },
                    copy,
                    new Label { Text = "Activation code:", AutoSize = true, Location = new Point(10, 43) },
                    code, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (DialogResult.OK == form.ShowDialog(this))
                    MessageBox.Show(this, Activate(code.Text) ? "The activation code is accepted." : "The activation code is not valid.", Text);
            }
        }
    }
}
