using System;
using System.Drawing;
using System.Windows.Forms;

namespace ePower_UI
{
	/// <summary>
	/// Borderless widget form: the battery picture, the two battery labels, the profile button with
	/// the menu of power schemes, and the Launch button shown while the power service is not running.
	/// </summary>
	public class EPMWidget : System.Windows.Forms.Form
	{
		/// <summary>
		/// Whether the power service runs. NotRunning shows the Launch button.
		/// </summary>
		public enum WidgetState
		{
			Running,
			NotRunning
		}

		protected System.Windows.Forms.PictureBox pictureIcon;
		protected System.Windows.Forms.Label labelBatteryStatic;
		protected System.Windows.Forms.Label labelPower;
		protected System.Windows.Forms.Button imageButtonProfile;
		protected System.Windows.Forms.Button Launch;
		private System.Windows.Forms.ContextMenuStrip menuProfiles;
		private WidgetState state = WidgetState.Running;
		private int selectedIndex = -1;
		private ProfileCollection profiles;

		/// <summary>
		/// Raised when SelectedIndex changes, as a ComboBox does.
		/// </summary>
		public event EventHandler SelectedIndexChanged;

		public EPMWidget()
		{
			this.pictureIcon = new System.Windows.Forms.PictureBox();
			this.labelBatteryStatic = new System.Windows.Forms.Label();
			this.labelPower = new System.Windows.Forms.Label();
			this.imageButtonProfile = new System.Windows.Forms.Button();
			this.Launch = new System.Windows.Forms.Button();
			this.menuProfiles = new System.Windows.Forms.ContextMenuStrip();
			this.profiles = new ProfileCollection(this);

			this.pictureIcon.Name = "pictureIcon";
			this.pictureIcon.Location = new System.Drawing.Point(16, 12);
			this.pictureIcon.Size = new System.Drawing.Size(53, 86);
			this.pictureIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			this.labelBatteryStatic.Name = "labelBatteryStatic";
			this.labelBatteryStatic.Location = new System.Drawing.Point(89, 26);
			this.labelBatteryStatic.Size = new System.Drawing.Size(156, 20);
			this.labelPower.Name = "labelPower";
			this.labelPower.Location = new System.Drawing.Point(89, 46);
			this.labelPower.Size = new System.Drawing.Size(168, 18);
			this.imageButtonProfile.Name = "imageButtonProfile";
			this.imageButtonProfile.Location = new System.Drawing.Point(89, 72);
			this.imageButtonProfile.Size = new System.Drawing.Size(168, 26);
			this.imageButtonProfile.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.imageButtonProfile.ContextMenuStrip = this.menuProfiles;
			this.imageButtonProfile.Click += new System.EventHandler(this.imageButtonProfile_Click);
			this.Launch.Name = "Launch";
			this.Launch.Text = "Launch";
			this.Launch.Location = this.imageButtonProfile.Location;
			this.Launch.Size = this.imageButtonProfile.Size;
			this.Launch.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.Launch.Visible = false;
			this.menuProfiles.BackColor = System.Drawing.Color.FromArgb(48, 48, 48);
			this.menuProfiles.Renderer = new MenuRenderer();

			this.BackColor = System.Drawing.Color.FromArgb(32, 32, 32);
			this.ForeColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(270, 110);
			this.Controls.Add(this.Launch);
			this.Controls.Add(this.pictureIcon);
			this.Controls.Add(this.labelBatteryStatic);
			this.Controls.Add(this.labelPower);
			this.Controls.Add(this.imageButtonProfile);
		}

		/// <summary>
		/// The image that pictureIcon shows.
		/// </summary>
		public Image PictureIcon
		{
			get { return pictureIcon.Image; }
			set { pictureIcon.Image = value; }
		}

		/// <summary>
		/// The state of the power service; the Launch button shows while it is NotRunning.
		/// </summary>
		public WidgetState ePowerStatus
		{
			get { return state; }
			set
			{
				state = value;
				Launch.Visible = (value == WidgetState.NotRunning);
			}
		}

		/// <summary>
		/// The entries of the profile menu.
		/// </summary>
		public ProfileCollection Profiles
		{
			get { return profiles; }
		}

		/// <summary>
		/// The chosen entry of the profile menu, -1 for none. The profile button shows its text.
		/// </summary>
		public int SelectedIndex
		{
			get { return selectedIndex; }
			set
			{
				if (value == selectedIndex)
				{
					return;
				}
				selectedIndex = value;
				imageButtonProfile.Text = "";
				for (int i = 0; i < menuProfiles.Items.Count; i++)
				{
					ToolStripMenuItem item = (ToolStripMenuItem)menuProfiles.Items[i];
					item.Checked = (i == value);
					item.Image = ((Image[])item.Tag)[item.Checked ? 1 : 0];
					if (item.Checked)
					{
						imageButtonProfile.Text = item.Text;
					}
				}
				if (SelectedIndexChanged != null)
				{
					SelectedIndexChanged(this, EventArgs.Empty);
				}
			}
		}

		private void imageButtonProfile_Click(object sender, System.EventArgs e)
		{
			menuProfiles.Show(imageButtonProfile, 0, imageButtonProfile.Height);
		}

		/// <summary>
		/// Paints the profile menu in its own BackColor, so that the entries' colors show.
		/// </summary>
		private class MenuRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
		{
			protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
			{
				e.Graphics.Clear(e.ToolStrip.BackColor);
			}

			protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
			{
			}
		}

		/// <summary>
		/// The entries of the profile menu; choosing one sets SelectedIndex.
		/// </summary>
		public class ProfileCollection
		{
			private EPMWidget owner;

			internal ProfileCollection(EPMWidget owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Removes every entry and sets SelectedIndex back to -1.
			/// </summary>
			public void Clear()
			{
				owner.menuProfiles.Items.Clear();
				owner.SelectedIndex = -1;
			}

			/// <summary>
			/// Adds an entry showing image, or selectedImage while it is the chosen one.
			/// </summary>
			public void Add(string text, Image image, Image selectedImage, Color backColor, Color foreColor)
			{
				ToolStripMenuItem item = new ToolStripMenuItem(text, image);
				int index = owner.menuProfiles.Items.Count;
				item.Tag = new Image[] { image, selectedImage };
				item.BackColor = backColor;
				item.ForeColor = foreColor;
				item.Click += delegate { owner.SelectedIndex = index; };
				owner.menuProfiles.Items.Add(item);
			}
		}
	}
}
