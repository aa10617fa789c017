/*
 * Shows a fixed marquee dialog with no control box while platforms load. A half-second timer polls
 * the lifetime event and closes the form once another thread sets it, which ends the message loop
 * that Application.Run started.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ConsoleInterface
{
	public class EnumeratingPlatformsForm : Form
	{
		private ManualResetEvent mAliveEvent;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Timer mAliveTimer;
		private System.ComponentModel.IContainer components;

		public EnumeratingPlatformsForm( ManualResetEvent LifetimeEvent )
		{
			// If setup throws partway through, the finally block disposes the base form.
			bool bConstructed = false;
			try
			{
				InitializeComponent();
				Text = string.Format("{0}: {1}", Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location), Text);
				mAliveEvent = LifetimeEvent;
				bConstructed = true;
			}
			finally
			{
				if (bConstructed == false)
				{
					base.Dispose(true);
				}
			}
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				try
				{
					if (components != null)
					{
						components.Dispose();
					}
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.mAliveTimer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(270, 13);
			this.label1.TabIndex = 0;
			this.label1.Text = "Enumerating all licensed platforms and available targets.";
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.progressBar1.Location = new System.Drawing.Point(15, 25);
			this.progressBar1.MarqueeAnimationSpeed = 50;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(426, 23);
			this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
			this.progressBar1.TabIndex = 1;
			// 
			// mAliveTimer
			// 
			this.mAliveTimer.Enabled = true;
			this.mAliveTimer.Interval = 500;
			this.mAliveTimer.Tick += new System.EventHandler(this.mAliveTimer_Tick);
			// 
			// EnumeratingPlatformsForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(453, 59);
			this.ControlBox = false;
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "EnumeratingPlatformsForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Please be patient";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private void mAliveTimer_Tick( object sender, EventArgs e )
		{
			// The 1 ms wait keeps each tick from blocking the UI thread.
			if (mAliveEvent.WaitOne(1) == true)
			{
				Close();
			}
		}
	}
}
