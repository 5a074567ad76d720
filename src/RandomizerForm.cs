/*
 * Implements a Windows Forms window that can overwrite bytes in the data entries of incoming
 * communication responses, plus a message body writer that streams a file's contents. When the
 * enable box is ticked, OnCommProgress finds each entry whose PID equals the third numeric box. It
 * writes two byte positions in that entry, taking each value from its numeric box or, when that
 * box's random option is ticked, from the shared generator. A second button fills four tabs from
 * the DiagnosticLogger logs. FileBodyWriter wraps a file's bytes as base64 inside a Body element.
 */
using System;
using System.IO;
using System.Xml;
using System.Windows.Forms;
using System.Collections.Generic;

using System.ServiceModel.Channels;

//--------------------------------------------------------------

internal class RandomizerForm : Form
{
	#region Fields

		private FENLAVIA.DAD.IMClean imClean = null;
		/// <summary>
		/// Caches the last value read from the first numeric box; the getter refreshes it whenever
		/// random mode is off.
		/// </summary>
		private byte firstValue = 0;
		private byte secondValue = 0;
		// One generator for all random bytes: generators made in quick succession share their
		// time-based seed and so give the same values.
		private static readonly Random random = new Random();

		private System.ComponentModel.IContainer components = null;
		private NumericUpDown numericUpDown1;
		private NumericUpDown numericUpDown2;
		private Button button1;
		private CheckBox checkBox1;
		private CheckBox checkBox2;
		private CheckBox checkBox3;
		private TextBox tb1;
		private TabControl tabControl1;
		private TabPage tabPage1;
		private Button button2;
		private TabPage tabPage2;
		private TextBox tb2;
		private TabPage tabPage3;
		private TextBox tb3;
		private NumericUpDown numericUpDown3;
		private Label label1;
		private TabPage tabPage4;
		private TextBox tb4;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem toolStripMenuItem1;
		private ContextMenuStrip contextMenuStrip2;
		private ToolStripMenuItem toolStripMenuItem2;

	#endregion Fields

	#region Properties

		/// <summary>
		/// The getter pauses, then returns either a value reduced modulo a ConstantProvider bound
		/// (random mode) or the first numeric box's value, caching the latter. The setter only
		/// stores and never changes what the getter returns.
		/// </summary>
		internal byte FirstValue
		{
			get
			{
				System.Threading.Thread.Sleep(ConstantProvider.Next(6));
				if(checkBox1.Checked)
					return (byte)(new Random().Next() % ConstantProvider.Next(77));
				else
					return this.firstValue = (byte)numericUpDown1.Value;
			}
			set
			{
					this.firstValue = value;
			}
		}

		internal byte SecondValue
		{
			get
			{
				System.Threading.Thread.Sleep(ConstantProvider.Next(6));
				if(checkBox2.Checked)
					return (byte)(new Random().Next() % ConstantProvider.Next(77));
				else
					return this.secondValue = (byte)numericUpDown2.Value;
			}
			set
			{
					this.secondValue = value;
			}
		}

		/// <summary>
		/// Mirrors the same box that gates all byte rewriting in OnCommProgress.
		/// </summary>
		internal bool IsEnabled
		{
			get { return checkBox3.Checked; }
		}

	#endregion Properties

	internal RandomizerForm(FENLAVIA.DAD.IMClean imClean)
	{
		InitializeComponent();

		this.imClean = imClean;

		FirstValue = SecondValue = (byte)ConstantProvider.Next(1);	// Initial values

	}

	/// <summary>
	/// Copies both numeric boxes into the stored values; the getters still read the boxes unless
	/// random mode is on.
	/// </summary>
	private void button1_Click(object sender, EventArgs e)
	{
		FirstValue = (byte)numericUpDown1.Value;
		SecondValue = (byte)numericUpDown2.Value;
	}

	/// <summary>
	/// The numeric box's enabled state comes from comparing the tick state, as 0 or 1, against a
	/// fixed ConstantProvider value.
	/// </summary>
	private void checkBox1_CheckedChanged(object sender, EventArgs e)
	{
		numericUpDown1.Enabled = ((checkBox1.Checked ? 1 : 0) == ConstantProvider.Next(1));
	}

	private void checkBox2_CheckedChanged(object sender, EventArgs e)
	{
		numericUpDown2.Enabled = ((checkBox2.Checked ? 1 : 0) == ConstantProvider.Next(1));
	}

	/// <summary>
	/// BuildMainLog must run before MainLog is read, or tb2 would show the log as it stood before
	/// this click.
	/// </summary>
	private void button2_Click(object sender, EventArgs e)
	{
		tb1.Text = DiagnosticLogger.Instance.CommandLog2.ToString();
		tb3.Text = DiagnosticLogger.Instance.DataLog.ToString();
		DiagnosticLogger.Instance.BuildMainLog();
		tb2.Text = DiagnosticLogger.Instance.MainLog.ToString();
		tb4.Text = DiagnosticLogger.Instance.TraceLog.ToString();
	}

	private void RandomizerForm_FormClosing(object sender, FormClosingEventArgs e)
	{
		this.imClean = null;
	}

	/// <summary>
	/// Returns early when the result code equals a given ConstantProvider value, and also when the
	/// data is null or the enable box is unticked. The loop's start index and step both come from
	/// ConstantProvider, so entries between steps are skipped.
	/// </summary>
	internal void OnCommProgress(EcuResultSource response)
	{
		
		if((int)(response.CommResult) == ConstantProvider.Next(7))
			return;

		if(response.Data != null)
		{
			if(checkBox3.Checked)
			{
				ElroLio.IIMClean.DT_IECUData[] ecuData = response.Data;
				for(int i = ConstantProvider.Next(1); i < ecuData.Length; i += ConstantProvider.Next(3))
				{
					// The cast through object throws InvalidCastException if an element is not
					// actually an EcuData.
					EcuData data = (EcuData)(object)ecuData[i];

					// Only entries whose PID equals the third numeric box are rewritten; other
					// entries keep their bytes.
					if(data.PID == numericUpDown3.Value)
					{
						if(checkBox1.Checked)
							data.DataBytes[ConstantProvider.Next(1)] = (byte)random.Next();
						else
							data.DataBytes[ConstantProvider.Next(1)] = (byte)numericUpDown1.Value;

						if(checkBox2.Checked)
							data.DataBytes[ConstantProvider.Next(3)] = (byte)random.Next();
						else
							data.DataBytes[ConstantProvider.Next(3)] = (byte)numericUpDown2.Value;
					}
				}
			}
		}
	}

	/// <summary>
	/// Selects the whole text of the first log box.
	/// </summary>
	private void toolStripMenuItem1_Click(object sender, EventArgs e)
	{
		tb1.SelectionStart = ConstantProvider.Next(1);
		tb1.SelectionLength = tb1.TextLength;
	}

	/// <summary>
	/// Selects all of tb2's text, matching the first log box's menu item.
	/// </summary>
	private void toolStripMenuItem2_Click(object sender, EventArgs e)
	{
		tb2.SelectionStart = ConstantProvider.Next(1);
		tb2.SelectionLength = tb2.TextLength;
	}

	private void tb1_TextChanged(object sender, EventArgs e)
	{
	}

	#region Window Disposal

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposing the container also disposes both context menus, which were created with it
			// as their owner.
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			numericUpDown1 = new NumericUpDown();
			numericUpDown2 = new NumericUpDown();
			button1 = new Button();
			checkBox1 = new CheckBox();
			checkBox2 = new CheckBox();
			checkBox3 = new CheckBox();
			tb1 = new TextBox();
			contextMenuStrip1 = new ContextMenuStrip(components);
			toolStripMenuItem1 = new ToolStripMenuItem();
			tabControl1 = new TabControl();
			tabPage1 = new TabPage();
			tabPage2 = new TabPage();
			tb2 = new TextBox();
			contextMenuStrip2 = new ContextMenuStrip(components);
			toolStripMenuItem2 = new ToolStripMenuItem();
			tabPage3 = new TabPage();
			tb3 = new TextBox();
			tabPage4 = new TabPage();
			tb4 = new TextBox();
			button2 = new Button();
			numericUpDown3 = new NumericUpDown();
			label1 = new Label();
			numericUpDown1.BeginInit();
			numericUpDown2.BeginInit();
			contextMenuStrip1.SuspendLayout();
			tabControl1.SuspendLayout();
			tabPage1.SuspendLayout();
			tabPage2.SuspendLayout();
			contextMenuStrip2.SuspendLayout();
			tabPage3.SuspendLayout();
			tabPage4.SuspendLayout();
			numericUpDown3.BeginInit();
			base.SuspendLayout();
			numericUpDown1.Hexadecimal = ConstantProvider.Next(3) != 0;
			numericUpDown1.Location = new System.Drawing.Point(ConstantProvider.Next(34), ConstantProvider.Next(61));
			int[] maximum1 = new int[ConstantProvider.Next(8)];
			maximum1[ConstantProvider.Next(1)] = ConstantProvider.Next(77);
			numericUpDown1.Maximum = new decimal(maximum1);
			numericUpDown1.Name = StringTable.Lookup(19584);
			numericUpDown1.Size = new System.Drawing.Size(ConstantProvider.Next(98), ConstantProvider.Next(63));
			numericUpDown1.TabIndex = ConstantProvider.Next(1);
			numericUpDown2.Hexadecimal = ConstantProvider.Next(3) != 0;
			numericUpDown2.Location = new System.Drawing.Point(ConstantProvider.Next(34), ConstantProvider.Next(99));
			int[] maximum2 = new int[ConstantProvider.Next(8)];
			maximum2[ConstantProvider.Next(1)] = ConstantProvider.Next(77);
			numericUpDown2.Maximum = new decimal(maximum2);
			numericUpDown2.Name = StringTable.Lookup(19603);
			numericUpDown2.Size = new System.Drawing.Size(ConstantProvider.Next(98), ConstantProvider.Next(63));
			numericUpDown2.TabIndex = ConstantProvider.Next(3);
			button1.Location = new System.Drawing.Point(ConstantProvider.Next(100), ConstantProvider.Next(59));
			button1.Name = StringTable.Lookup(18722);
			button1.Size = new System.Drawing.Size(ConstantProvider.Next(101), ConstantProvider.Next(63));
			button1.TabIndex = ConstantProvider.Next(6);
			button1.Text = StringTable.Lookup(18737);
			button1.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			button1.Click += new EventHandler(button1_Click);
			checkBox1.AutoSize = ConstantProvider.Next(3) != 0;
			checkBox1.Location = new System.Drawing.Point(ConstantProvider.Next(102), ConstantProvider.Next(62));
			checkBox1.Name = StringTable.Lookup(19151);
			checkBox1.Size = new System.Drawing.Size(ConstantProvider.Next(103), ConstantProvider.Next(26));
			checkBox1.TabIndex = ConstantProvider.Next(7);
			checkBox1.Text = StringTable.Lookup(19160);
			checkBox1.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			checkBox1.CheckedChanged += new EventHandler(checkBox1_CheckedChanged);
			checkBox2.AutoSize = ConstantProvider.Next(3) != 0;
			checkBox2.Location = new System.Drawing.Point(ConstantProvider.Next(102), ConstantProvider.Next(104));
			checkBox2.Name = StringTable.Lookup(19110);
			checkBox2.Size = new System.Drawing.Size(ConstantProvider.Next(103), ConstantProvider.Next(26));
			checkBox2.TabIndex = ConstantProvider.Next(8);
			checkBox2.Text = StringTable.Lookup(19160);
			checkBox2.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			checkBox2.CheckedChanged += new EventHandler(checkBox2_CheckedChanged);
			checkBox3.AutoSize = ConstantProvider.Next(3) != 0;
			checkBox3.Location = new System.Drawing.Point(ConstantProvider.Next(34), ConstantProvider.Next(34));
			checkBox3.Name = StringTable.Lookup(20728);
			checkBox3.Size = new System.Drawing.Size(ConstantProvider.Next(64), ConstantProvider.Next(26));
			checkBox3.TabIndex = ConstantProvider.Next(9);
			checkBox3.Text = StringTable.Lookup(22985);
			checkBox3.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			tb1.ContextMenuStrip = contextMenuStrip1;
			tb1.Dock = ((System.Windows.Forms.DockStyle)(ConstantProvider.Next(9)));
			tb1.Location = new System.Drawing.Point(ConstantProvider.Next(7), ConstantProvider.Next(7));
			tb1.Multiline = ConstantProvider.Next(3) != 0;
			tb1.Name = StringTable.Lookup(23007);
			tb1.ScrollBars = ((System.Windows.Forms.ScrollBars)(ConstantProvider.Next(7)));
			tb1.Size = new System.Drawing.Size(ConstantProvider.Next(105), ConstantProvider.Next(106));
			tb1.TabIndex = ConstantProvider.Next(5);
			tb1.TextChanged += new EventHandler(tb1_TextChanged);
			ToolStripItem[] menuItems1 = new ToolStripItem[ConstantProvider.Next(3)];
			menuItems1[ConstantProvider.Next(1)] = toolStripMenuItem1;
			contextMenuStrip1.Items.AddRange(menuItems1);
			contextMenuStrip1.Name = StringTable.Lookup(19550);
			contextMenuStrip1.Size = new System.Drawing.Size(ConstantProvider.Next(107), ConstantProvider.Next(30));
			toolStripMenuItem1.Name = StringTable.Lookup(20267);
			toolStripMenuItem1.Size = new System.Drawing.Size(ConstantProvider.Next(108), ConstantProvider.Next(29));
			toolStripMenuItem1.Text = StringTable.Lookup(19242);
			toolStripMenuItem1.Click += new EventHandler(toolStripMenuItem1_Click);
			tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)(ConstantProvider.Next(17)));
			tabControl1.Controls.Add(tabPage1);
			tabControl1.Controls.Add(tabPage2);
			tabControl1.Controls.Add(tabPage3);
			tabControl1.Controls.Add(tabPage4);
			tabControl1.Location = new System.Drawing.Point(ConstantProvider.Next(34), ConstantProvider.Next(109));
			tabControl1.Name = StringTable.Lookup(19554);
			tabControl1.SelectedIndex = ConstantProvider.Next(1);
			tabControl1.Size = new System.Drawing.Size(ConstantProvider.Next(110), ConstantProvider.Next(111));
			tabControl1.TabIndex = ConstantProvider.Next(21);
			tabPage1.Controls.Add(tb1);
			tabPage1.Location = new System.Drawing.Point(ConstantProvider.Next(8), ConstantProvider.Next(29));
			tabPage1.Name = StringTable.Lookup(19642);
			tabPage1.Padding = new System.Windows.Forms.Padding(ConstantProvider.Next(7));
			tabPage1.Size = new System.Drawing.Size(ConstantProvider.Next(112), ConstantProvider.Next(113));
			tabPage1.TabIndex = ConstantProvider.Next(1);
			tabPage1.Text = StringTable.Lookup(19594);
			tabPage1.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			tabPage2.Controls.Add(tb2);
			tabPage2.Location = new System.Drawing.Point(ConstantProvider.Next(8), ConstantProvider.Next(29));
			tabPage2.Name = StringTable.Lookup(18842);
			tabPage2.Padding = new System.Windows.Forms.Padding(ConstantProvider.Next(7));
			tabPage2.Size = new System.Drawing.Size(ConstantProvider.Next(112), ConstantProvider.Next(113));
			tabPage2.TabIndex = ConstantProvider.Next(3);
			tabPage2.Text = StringTable.Lookup(18795);
			tabPage2.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			tb2.ContextMenuStrip = contextMenuStrip2;
			tb2.Dock = ((System.Windows.Forms.DockStyle)(ConstantProvider.Next(9)));
			tb2.Location = new System.Drawing.Point(ConstantProvider.Next(7), ConstantProvider.Next(7));
			tb2.Multiline = ConstantProvider.Next(3) != 0;
			tb2.Name = StringTable.Lookup(18805);
			tb2.ScrollBars = ((System.Windows.Forms.ScrollBars)(ConstantProvider.Next(7)));
			tb2.Size = new System.Drawing.Size(ConstantProvider.Next(105), ConstantProvider.Next(106));
			tb2.TabIndex = ConstantProvider.Next(21);
			ToolStripItem[] menuItems2 = new ToolStripItem[ConstantProvider.Next(3)];
			menuItems2[ConstantProvider.Next(1)] = toolStripMenuItem2;
			contextMenuStrip2.Items.AddRange(menuItems2);
			contextMenuStrip2.Name = StringTable.Lookup(19067);
			contextMenuStrip2.Size = new System.Drawing.Size(ConstantProvider.Next(107), ConstantProvider.Next(30));
			toolStripMenuItem2.Name = StringTable.Lookup(19031);
			toolStripMenuItem2.Size = new System.Drawing.Size(ConstantProvider.Next(108), ConstantProvider.Next(29));
			toolStripMenuItem2.Text = StringTable.Lookup(19242);
			toolStripMenuItem2.Click += new EventHandler(toolStripMenuItem2_Click);
			tabPage3.Controls.Add(tb3);
			tabPage3.Location = new System.Drawing.Point(ConstantProvider.Next(8), ConstantProvider.Next(29));
			tabPage3.Name = StringTable.Lookup(19209);
			tabPage3.Padding = new System.Windows.Forms.Padding(ConstantProvider.Next(7));
			tabPage3.Size = new System.Drawing.Size(ConstantProvider.Next(112), ConstantProvider.Next(113));
			tabPage3.TabIndex = ConstantProvider.Next(6);
			tabPage3.Text = StringTable.Lookup(22720);
			tabPage3.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			tb3.Dock = ((System.Windows.Forms.DockStyle)(ConstantProvider.Next(9)));
			tb3.Location = new System.Drawing.Point(ConstantProvider.Next(7), ConstantProvider.Next(7));
			tb3.Multiline = ConstantProvider.Next(3) != 0;
			tb3.Name = StringTable.Lookup(22608);
			tb3.ScrollBars = ((System.Windows.Forms.ScrollBars)(ConstantProvider.Next(7)));
			tb3.Size = new System.Drawing.Size(ConstantProvider.Next(105), ConstantProvider.Next(106));
			tb3.TabIndex = ConstantProvider.Next(21);
			tabPage4.Controls.Add(tb4);
			tabPage4.Location = new System.Drawing.Point(ConstantProvider.Next(8), ConstantProvider.Next(29));
			tabPage4.Name = StringTable.Lookup(19077);
			tabPage4.Padding = new System.Windows.Forms.Padding(ConstantProvider.Next(7));
			tabPage4.Size = new System.Drawing.Size(ConstantProvider.Next(112), ConstantProvider.Next(113));
			tabPage4.TabIndex = ConstantProvider.Next(7);
			tabPage4.Text = StringTable.Lookup(19225);
			tabPage4.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			tb4.Dock = ((System.Windows.Forms.DockStyle)(ConstantProvider.Next(9)));
			tb4.Location = new System.Drawing.Point(ConstantProvider.Next(7), ConstantProvider.Next(7));
			tb4.Multiline = ConstantProvider.Next(3) != 0;
			tb4.Name = StringTable.Lookup(19693);
			tb4.ScrollBars = ((System.Windows.Forms.ScrollBars)(ConstantProvider.Next(7)));
			tb4.Size = new System.Drawing.Size(ConstantProvider.Next(105), ConstantProvider.Next(106));
			tb4.TabIndex = ConstantProvider.Next(22);
			button2.Location = new System.Drawing.Point(ConstantProvider.Next(100), ConstantProvider.Next(114));
			button2.Name = StringTable.Lookup(18715);
			button2.Size = new System.Drawing.Size(ConstantProvider.Next(101), ConstantProvider.Next(63));
			button2.TabIndex = ConstantProvider.Next(22);
			button2.Text = StringTable.Lookup(19171);
			button2.UseVisualStyleBackColor = ConstantProvider.Next(3) != 0;
			button2.Click += new EventHandler(button2_Click);
			numericUpDown3.Hexadecimal = ConstantProvider.Next(3) != 0;
			numericUpDown3.Location = new System.Drawing.Point(ConstantProvider.Next(115), ConstantProvider.Next(20));
			int[] maximum3 = new int[ConstantProvider.Next(8)];
			maximum3[ConstantProvider.Next(1)] = ConstantProvider.Next(77);
			numericUpDown3.Maximum = new decimal(maximum3);
			numericUpDown3.Name = StringTable.Lookup(22973);
			numericUpDown3.Size = new System.Drawing.Size(ConstantProvider.Next(19), ConstantProvider.Next(63));
			numericUpDown3.TabIndex = ConstantProvider.Next(32);
			int[] value3 = new int[ConstantProvider.Next(8)];
			value3[ConstantProvider.Next(1)] = ConstantProvider.Next(35);
			numericUpDown3.Value = new decimal(value3);
			label1.AutoSize = ConstantProvider.Next(3) != 0;
			label1.Location = new System.Drawing.Point(ConstantProvider.Next(102), ConstantProvider.Next(23));
			label1.Name = StringTable.Lookup(22965);
			label1.Size = new System.Drawing.Size(ConstantProvider.Next(44), ConstantProvider.Next(34));
			label1.TabIndex = ConstantProvider.Next(20);
			label1.Text = StringTable.Lookup(19668);
			base.AutoScaleDimensions = new System.Drawing.SizeF(ConstantProvider.NextFloat(0), ConstantProvider.NextFloat(1));
			base.AutoScaleMode = ((System.Windows.Forms.AutoScaleMode)(ConstantProvider.Next(3)));
			base.ClientSize = new System.Drawing.Size(ConstantProvider.Next(116), ConstantProvider.Next(117));
			base.Controls.Add(label1);
			base.Controls.Add(numericUpDown3);
			base.Controls.Add(button2);
			base.Controls.Add(tabControl1);
			base.Controls.Add(checkBox3);
			base.Controls.Add(checkBox2);
			base.Controls.Add(checkBox1);
			base.Controls.Add(button1);
			base.Controls.Add(numericUpDown2);
			base.Controls.Add(numericUpDown1);
			base.Name = StringTable.Lookup(19050);
			this.Text = StringTable.Lookup(19050);
			base.FormClosing += new FormClosingEventHandler(RandomizerForm_FormClosing);
			numericUpDown1.EndInit();
			numericUpDown2.EndInit();
			contextMenuStrip1.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabControl1.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabPage1.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabPage1.PerformLayout();
			tabPage2.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabPage2.PerformLayout();
			contextMenuStrip2.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabPage3.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabPage3.PerformLayout();
			tabPage4.ResumeLayout(ConstantProvider.Next(1) != 0);
			tabPage4.PerformLayout();
			numericUpDown3.EndInit();
			base.ResumeLayout(ConstantProvider.Next(1) != 0);
			base.PerformLayout();
		}

		#endregion Windows Form Designer generated code

	#endregion Window Disposal
}

class FileBodyWriter : BodyWriter
{

    string filePath;

    /// <summary>
    /// The flag passed to the base constructor comes from ConstantProvider.
    /// </summary>
    public FileBodyWriter(string path):base (ConstantProvider.Next(1) != 0)
    {
       this.filePath = path;
    }

    protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
    {
        writer.WriteStartElement("Body");

        // FileMode.Open throws if the file does not exist, and the whole file is loaded into
        // memory. It is opened for reading only, so a read-only file or one that another process
        // holds open can still be uploaded.
        using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // Sizes the buffer to the file's length at open time and reads the whole file in one
            // call.
            byte[] buffer = new byte[file.Length];
            file.Read(buffer, 0, buffer.Length);
            // Emits the bytes as base64 text, which makes the body about four thirds the file's
            // size.
            writer.WriteBase64(buffer, 0, buffer.Length);
        }

        // Closes the Body element opened above, so the written XML stays balanced.
        writer.WriteEndElement();
    }
}
