/*
 * Lays out a dialog of four labeled text boxes: numbers, minutes, price per minute and a seconds
 * interval. It holds no event handlers or other logic.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Taryfikator
{
	public class RegulaForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox NumerytB;
		private System.Windows.Forms.TextBox MinuttB;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textBox2;
		private System.Windows.Forms.Label label4;

		public RegulaForm()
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
		/// <summary>
		/// Stacks each label above its text box in one column 240 pixels wide.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.NumerytB = new System.Windows.Forms.TextBox();
			this.MinuttB = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			// 
			// label1
			// 
			this.label1.Size = new System.Drawing.Size(240, 16);
			this.label1.Text = "Numer(/y)";
			// 
			// NumerytB
			// 
			this.NumerytB.Location = new System.Drawing.Point(0, 16);
			this.NumerytB.Size = new System.Drawing.Size(240, 20);
			this.NumerytB.Text = "";
			// 
			// MinuttB
			// 
			this.MinuttB.Location = new System.Drawing.Point(0, 56);
			this.MinuttB.Size = new System.Drawing.Size(240, 20);
			this.MinuttB.Text = "";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(0, 40);
			this.label2.Size = new System.Drawing.Size(240, 16);
			this.label2.Text = "Minut";
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(0, 96);
			this.textBox1.Size = new System.Drawing.Size(240, 20);
			this.textBox1.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(0, 80);
			this.label3.Size = new System.Drawing.Size(240, 16);
			this.label3.Text = "Cena minuty";
			// 
			// textBox2
			// 
			this.textBox2.Location = new System.Drawing.Point(0, 133);
			this.textBox2.Size = new System.Drawing.Size(240, 20);
			this.textBox2.Text = "";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(0, 117);
			this.label4.Size = new System.Drawing.Size(240, 16);
			this.label4.Text = "Co ile sekund";
			// 
			// RegulaForm
			// 
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.MinuttB);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.NumerytB);
			this.Controls.Add(this.label1);
			this.Text = "Taryfikator - Reguła";
		}
		#endregion
	}
}
