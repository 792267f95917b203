/*
 * Lays out two labelled spin boxes and two buttons in a fixed 240x120 client area. The start day
 * is limited to 1–31 with a default of 1, and the interval to 1–1440 with a default of 30. OK and
 * Anuluj close the form with DialogResult OK or Cancel, and Enter and Escape do the same.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Taryfikator
{
	/// <summary>
	/// Settings dialog of both main windows: the day on which a billing period starts and the
	/// check interval in minutes (only MainForm reads it). 240 pixels wide, matching the main
	/// form's client width.
	/// </summary>
	public class Form2 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Public, like CzestNud, so code outside the form can read the chosen value.
		/// </summary>
		public System.Windows.Forms.NumericUpDown numericUpDown1;
		private System.Windows.Forms.Label label2;
		public System.Windows.Forms.NumericUpDown CzestNud;
		private System.Windows.Forms.Button OKbtn;
		private System.Windows.Forms.Button Anulujbtn;

		public Form2()
		{
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
			this.label2 = new System.Windows.Forms.Label();
			this.CzestNud = new System.Windows.Forms.NumericUpDown();
			this.OKbtn = new System.Windows.Forms.Button();
			this.Anulujbtn = new System.Windows.Forms.Button();
			// 
			// label1
			// 
			this.label1.Size = new System.Drawing.Size(240, 16);
			this.label1.Text = "Dzień rozpoczęcia okresu rozliczeniowego";
			// 
			// numericUpDown1
			// 
			this.numericUpDown1.Location = new System.Drawing.Point(0, 16);
			this.numericUpDown1.Maximum = new decimal(31);
			this.numericUpDown1.Minimum = new decimal(1);
			this.numericUpDown1.Size = new System.Drawing.Size(240, 20);
			this.numericUpDown1.Value = new decimal(1);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(0, 40);
			this.label2.Size = new System.Drawing.Size(240, 16);
			this.label2.Text = "Sprawdzanie co ile minut";
			// 
			// CzestNud
			// 
			this.CzestNud.Location = new System.Drawing.Point(0, 56);
			this.CzestNud.Maximum = new decimal(1440);
			this.CzestNud.Minimum = new decimal(1);
			this.CzestNud.Size = new System.Drawing.Size(240, 20);
			this.CzestNud.Value = new decimal(30);
			// 
			// OKbtn
			// 
			this.OKbtn.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.OKbtn.Location = new System.Drawing.Point(0, 88);
			this.OKbtn.Size = new System.Drawing.Size(116, 24);
			this.OKbtn.Text = "OK";
			// 
			// Anulujbtn
			// 
			this.Anulujbtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.Anulujbtn.Location = new System.Drawing.Point(124, 88);
			this.Anulujbtn.Size = new System.Drawing.Size(116, 24);
			this.Anulujbtn.Text = "Anuluj";
			// 
			// Form2
			// 
			this.AcceptButton = this.OKbtn;
			this.CancelButton = this.Anulujbtn;
			this.ClientSize = new System.Drawing.Size(240, 120);
			this.Controls.Add(this.Anulujbtn);
			this.Controls.Add(this.OKbtn);
			this.Controls.Add(this.CzestNud);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.numericUpDown1);
			this.Controls.Add(this.label1);
			this.Text = "Taryfikator - Ustawienia";
		}
		#endregion
	}
}
