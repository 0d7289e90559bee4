using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Quanonor.PocketPC.Stylish {
	public class Settings {
		public static readonly Settings Default;

		public static readonly string DefaultSettingsFileName = @"\My Documents\Stylish\Settings.xml";

		private string fileName;

		private bool showDisclaimer;
		private bool showWelcomeScreen;
		private IPAddress broadcastAddress;

		static Settings() {
			// Loaded once, when the type is first used; a missing or unreadable file gives the
			// defaults, which are written back.
			Default = LoadFrom(DefaultSettingsFileName);
		}

		public static Settings LoadFrom(string fileName) {
			XmlTextReader reader = null;

			Settings settings = new Settings(fileName);

			try {
				reader = new XmlTextReader(fileName);
				// With no resolver, the settings file cannot pull in external entities.
				reader.XmlResolver = null;

				// "<Settings>"
				reader.ReadStartElement("Settings");

				// Elements may come in any order; unknown or unparsable values keep their
				// defaults. A file that is not well-formed XML is a read failure, below.
				// Nodes that are not read here, such as line breaks or unknown elements, are skipped.
				while(reader.NodeType != XmlNodeType.EndElement && !reader.EOF) {
					if(reader.Name.Equals("ShowDisclaimer")) {
						try {
							settings.ShowDisclaimer = bool.Parse(reader.ReadElementString());
						} catch (FormatException) {}
					} else if (reader.Name.Equals("ShowWelcomeScreen")) {
						try {
							settings.ShowWelcomeScreen = bool.Parse(reader.ReadElementString());
						} catch (FormatException) { }
					} else if (reader.Name.Equals("BroadcastAddress")) {
						try {
							settings.BroadcastAddress = IPAddress.Parse(reader.ReadElementString());
						} catch (FormatException) { }
					} else {
						reader.Skip();
					}
				}

				reader.ReadEndElement();
			} catch {
				// Any read failure saves the current values, so a usable file exists on the next
				// start. The reader lets go of the file first, so that Save can write it.
				if(reader != null) {
					reader.Close();
				}
				settings.Save();
			} finally {
				if(reader != null) {
					reader.Close();
				}
			}

			return settings;
		}

		public void Save() {
			// Creates the folder first because XmlTextWriter does not create missing directories.
			Helper.CreateDirectoryRecursive(new FileInfo(this.FileName).Directory);

			XmlTextWriter writer = null;

			try {
				writer = new XmlTextWriter(this.FileName, Encoding.UTF8);
				
				writer.WriteStartElement("Settings");

				writer.WriteElementString("ShowDisclaimer", this.ShowDisclaimer.ToString());
				writer.WriteElementString("ShowWelcomeScreen", this.ShowWelcomeScreen.ToString());
				writer.WriteElementString("BroadcastAddress", this.BroadcastAddress.ToString());

				writer.WriteEndElement();
			} catch {
			} finally {
				if(writer != null) {
					writer.Close();
				}
			}
		}

		/// <summary>
		/// Both flags default to true, so a first start shows the disclaimer and the welcome
		/// screen.
		/// </summary>
		private Settings(string fileName) {
			this.fileName = fileName;

			this.showDisclaimer = true;
			this.showWelcomeScreen = true;
			this.broadcastAddress = IPAddress.Broadcast;
		}

		public Settings Clone() {
			Settings newSettings = new Settings(this.FileName);

			newSettings.showDisclaimer = this.showDisclaimer;
			newSettings.showWelcomeScreen = this.showWelcomeScreen;
			newSettings.broadcastAddress = this.broadcastAddress;

			return newSettings;
		}

		public string FileName {
			get { return fileName; }
		}

		public bool ShowDisclaimer {
			get { return showDisclaimer; }

			set { showDisclaimer = value; }
		}

		public bool ShowWelcomeScreen {
			get { return this.showWelcomeScreen; }

			set { this.showWelcomeScreen = value; }
		}

		public IPAddress BroadcastAddress {
			get { return this.broadcastAddress; }

			set { this.broadcastAddress = value; }
		}
	}
}
