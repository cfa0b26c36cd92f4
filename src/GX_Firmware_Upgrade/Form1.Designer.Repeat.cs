/*
 * Lays out a fixed-size tool window with a black multiline text box and a Start button, and hooks
 * their TextChanged and Click events to the form's handlers. Dispose releases the designer's
 * component container before disposing the base form.
 */
namespace GX_Firmware_Upgrade
{
	partial class Form1
	{
		/// <summary>
		///  Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		///  Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		///  Required method for Designer support - do not modify
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.StartButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.Color.Black;
			this.textBox1.Font = new System.Drawing.Font("Consolas", 12F);
			this.textBox1.ForeColor = System.Drawing.Color.White;
			this.textBox1.Location = new System.Drawing.Point(12, 12);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(776, 387);
			this.textBox1.TabIndex = 0;
			this.textBox1.TextChanged += TextBox1_TextChanged;
			// 
			// StartButton
			// 
			this.StartButton.Location = new System.Drawing.Point(631, 418);
			this.StartButton.Name = "StartButton";
			this.StartButton.Size = new System.Drawing.Size(157, 31);
			this.StartButton.TabIndex = 1;
			this.StartButton.Text = "Start";
			this.StartButton.UseVisualStyleBackColor = true;
			this.StartButton.Click += StartButton_Click;
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(800, 461);
			this.Controls.Add(this.StartButton);
			this.Controls.Add(this.textBox1);
			this.Font = new System.Drawing.Font("Consolas", 12F);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "Form1";
			this.Text = "Grid X Firmware Upgrade";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		public System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Button StartButton;
    }
}
