namespace QuasaRo.Export.Core.v3_4.Ui
{
  using System.ComponentModel;
  using System.Drawing;
  using System.Windows.Forms;


  public partial class AlbumSelector
  {
    private IContainer components;
    private TreeView treeView1;
    private Panel panel1;
    private Button btnCancel;
    private Button btnSelect;


    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }


    private void InitializeComponent()
    {
      treeView1 = new TreeView();
      panel1 = new Panel();
      btnSelect = new Button();
      btnCancel = new Button();
      panel1.SuspendLayout();
      SuspendLayout();
      //
      // treeView1
      //
      treeView1.Dock = DockStyle.Top;
      treeView1.Location = new Point(0, 0);
      treeView1.Name = "treeView1";
      treeView1.Size = new Size(452, 431);
      treeView1.TabIndex = 0;
      treeView1.AfterSelect += treeView1_AfterSelect;
      //
      // panel1
      //
      panel1.BorderStyle = BorderStyle.FixedSingle;
      panel1.Controls.Add(btnCancel);
      panel1.Controls.Add(btnSelect);
      panel1.Dock = DockStyle.Bottom;
      panel1.Location = new Point(0, 431);
      panel1.Name = "panel1";
      panel1.Size = new Size(452, 40);
      panel1.TabIndex = 1;
      //
      // btnSelect
      //
      btnSelect.DialogResult = DialogResult.OK;
      btnSelect.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
      btnSelect.Location = new Point(361, 3);
      btnSelect.Name = "btnSelect";
      btnSelect.Size = new Size(86, 31);
      btnSelect.TabIndex = 0;
      btnSelect.Text = "Select";
      btnSelect.UseVisualStyleBackColor = true;
      //
      // btnCancel
      //
      btnCancel.DialogResult = DialogResult.Cancel;
      btnCancel.Location = new Point(269, 3);
      btnCancel.Name = "btnCancel";
      btnCancel.Size = new Size(86, 31);
      btnCancel.TabIndex = 1;
      btnCancel.Text = "Cancel";
      btnCancel.UseVisualStyleBackColor = true;
      //
      // AlbumSelector
      //
      AutoScaleDimensions = new SizeF(6F, 13F);
      AutoScaleMode = AutoScaleMode.Font;
      Controls.Add(panel1);
      Controls.Add(treeView1);
      Name = "AlbumSelector";
      Size = new Size(452, 471);
      panel1.ResumeLayout(false);
      ResumeLayout(false);
    }
  }
}
