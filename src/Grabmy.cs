/*
 * Lists the .avi files under chosen folders that lack a .jpg poster or a .my info file, then
 * fetches a poster and writes an info file for each checked entry. The constructor reads
 * GrabMy.ini beside the executable for folder paths and checkbox presets, and fills the list
 * through recurse_load_file_names; the folder button and Enter in the text box add more.
 * button2_Click walks the checked items and hands each poster path to ThreadProc through the
 * HKCU\GrabMy "path" registry value, which must be written before the thread starts. It then waits
 * for the thread and writes the .my file from IMDb data filtered by the checkboxes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Amazon;
using IMDb;

namespace WindowsApplication1
{
	/// <summary>
	/// Summary description for Grabmy.
	/// </summary>
	public class Grabmy : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog1;
		private System.Windows.Forms.CheckedListBox checkedListBox1;
		private System.Windows.Forms.Button button2;
		/// <summary>
		/// These boxes choose which optional lines button2_Click writes into each .my file;
		/// GrabMy.ini can preset them in the constructor.
		/// </summary>
		private System.Windows.Forms.CheckBox checkCast;
		private System.Windows.Forms.CheckBox checkDirector;
		private System.Windows.Forms.CheckBox checkProduced;
		private System.Windows.Forms.CheckBox checkDuration;
		private System.Windows.Forms.CheckBox checkReview;
		private System.Windows.Forms.CheckBox checkRuntime;
		private System.Windows.Forms.CheckBox checkRating;
		private System.Windows.Forms.CheckBox checkTag;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public Grabmy()
		{
			int length;
			int path_count=0;
			ArrayList pathlist=new ArrayList();

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			String path;
			String exe_name;
			try 
			{
				exe_name=Application.ExecutablePath;
				// Cuts from the last separator to the end, leaving the folder:
				// "C:\Apps\GrabMy.exe" becomes "C:\Apps", then "C:\Apps\GrabMy.ini".
				exe_name=exe_name.Remove(exe_name.LastIndexOf(Path.DirectorySeparatorChar), exe_name.Length-exe_name.LastIndexOf(Path.DirectorySeparatorChar));
				exe_name += Path.DirectorySeparatorChar+"GrabMy.ini";
				using (StreamReader sr = new StreamReader(exe_name))
				{
					while((path=sr.ReadLine())!= null)
					{
						// Lowercasing makes key matching case-insensitive, but it also lowercases
						// the stored folder paths.
						path=path.ToLower();
						if(path.IndexOf("path=")!=-1)
						{
							// Peels entries off the end, one per semicolon: "path=c:\a;d:\b" adds
							// "d:\b", shrinks to "path=c:\a", then the five-character "path="
							// prefix is stripped and "c:\a" is added. The list therefore holds the
							// folders in reverse order.
							do
							{
								length=path.LastIndexOf(";");
								if(length!=-1)
								{
									length++;
									pathlist.Add(path.Substring(length,path.Length-length));
									path=path.Remove(length-1,path.Length-length+1);
									path_count++;
								}    
							}while(length!=-1);
							path=path.Remove(0,5);
							pathlist.Add(path);
						}
						else 
						{
						    // Each flag key is stripped by its own length from the front of the
						    // line; exactly "0" clears the box and any other value checks it.
						    if(path.IndexOf("cast=")!=-1)
							{
								path=path.Remove(0,5);
								if(path=="0")
								{
									checkCast.Checked=false;	
								}
								else
								{
									checkCast.Checked=true;	
								}
							}
							if(path.IndexOf("produced=")!=-1)
							{
								path=path.Remove(0,9);
								if(path=="0")
								{
									checkProduced.Checked=false;	
								}
								else
								{
									checkProduced.Checked=true;	
								}
							}
							if(path.IndexOf("director=")!=-1)
							{
								path=path.Remove(0,9);
								if(path=="0")
								{
									checkDirector.Checked=false;	
								}
								else
								{
									checkDirector.Checked=true;	
								}
							}
							if(path.IndexOf("duration=")!=-1)
							{
								path=path.Remove(0,9);
								if(path=="0")
								{
									checkDuration.Checked=false;	
								}
								else
								{
									checkDuration.Checked=true;	
								}
							}
						    if(path.IndexOf("rating=")!=-1)
							{
								path=path.Remove(0,7);
								if(path=="0")
								{
									checkRating.Checked=false;	
								}
								else
								{
									checkRating.Checked=true;	
								}
							}
							if(path.IndexOf("sub-title=")!=-1)
							{
								path=path.Remove(0,10);
								if(path=="0")
								{
									checkTag.Checked=false;	
								}
								else
								{
									checkTag.Checked=true;	
								}
							}

						}
					}
				}
			}
			catch (Exception e)
			{
				// A missing or unreadable ini only logs to the console; the boxes keep their
				// designer defaults, and any folders parsed before the failure are still scanned.
				Console.WriteLine("The file could not be read:");
				Console.WriteLine(e.Message);
			}

			this.textBox1.Text="";

			String[] paths=(String[])pathlist.ToArray(typeof(System.String));
			// Rebuilds the semicolon-joined folder list in the text box and scans each folder into
			// the list.
			for(int i=0; i<pathlist.Count;i++)
			{
				this.textBox1.Text += paths[i];
				if((pathlist.Count>1)&&(i<pathlist.Count-1))
				{
				    this.textBox1.Text +=";";
				}

				recurse_load_file_names(paths[i]);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(Grabmy));
			this.button1 = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.folderBrowserDialog1 = new System.Windows.Forms.FolderBrowserDialog();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.button2 = new System.Windows.Forms.Button();
			this.checkCast = new System.Windows.Forms.CheckBox();
			this.checkProduced = new System.Windows.Forms.CheckBox();
			this.checkDirector = new System.Windows.Forms.CheckBox();
			this.checkDuration = new System.Windows.Forms.CheckBox();
			this.checkRating = new System.Windows.Forms.CheckBox();
			this.checkReview = new System.Windows.Forms.CheckBox();
			this.checkRuntime = new System.Windows.Forms.CheckBox();
			this.checkTag = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(8, 408);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(104, 24);
			this.button1.TabIndex = 0;
			this.button1.Text = "Chose Folder";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(40, 376);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(144, 20);
			this.textBox1.TabIndex = 1;
			this.textBox1.Text = "";
			this.textBox1.KeyUp += new System.Windows.Forms.KeyEventHandler(this.textBox1_KeyUp);
			// 
			// folderBrowserDialog1
			// 
			this.folderBrowserDialog1.HelpRequest += new System.EventHandler(this.folderBrowserDialog1_HelpRequest);
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.checkedListBox1.Location = new System.Drawing.Point(0, 0);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(224, 364);
			this.checkedListBox1.Sorted = true;
			this.checkedListBox1.TabIndex = 2;
			this.checkedListBox1.ThreeDCheckBoxes = true;
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(112, 408);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(104, 24);
			this.button2.TabIndex = 3;
			this.button2.Text = "Get movie Info";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// checkCast
			// 
			this.checkCast.Checked = true;
			this.checkCast.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkCast.Location = new System.Drawing.Point(232, 8);
			this.checkCast.Name = "checkCast";
			this.checkCast.Size = new System.Drawing.Size(56, 16);
			this.checkCast.TabIndex = 5;
			this.checkCast.Text = "Cast";
			// 
			// checkProduced
			// 
			this.checkProduced.Checked = true;
			this.checkProduced.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkProduced.Location = new System.Drawing.Point(232, 32);
			this.checkProduced.Name = "checkProduced";
			this.checkProduced.Size = new System.Drawing.Size(72, 16);
			this.checkProduced.TabIndex = 6;
			this.checkProduced.Text = "Produced";
			this.checkProduced.CheckedChanged += new System.EventHandler(this.checkProduced_CheckedChanged);
			// 
			// checkDirector
			// 
			this.checkDirector.Checked = true;
			this.checkDirector.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkDirector.Location = new System.Drawing.Point(232, 56);
			this.checkDirector.Name = "checkDirector";
			this.checkDirector.Size = new System.Drawing.Size(72, 16);
			this.checkDirector.TabIndex = 7;
			this.checkDirector.Text = "Director";
			this.checkDirector.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			// 
			// checkDuration
			// 
			this.checkDuration.Checked = true;
			this.checkDuration.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkDuration.Location = new System.Drawing.Point(232, 80);
			this.checkDuration.Name = "checkDuration";
			this.checkDuration.Size = new System.Drawing.Size(72, 16);
			this.checkDuration.TabIndex = 9;
			this.checkDuration.Text = "Duration";
			// 
			// checkRating
			// 
			this.checkRating.Checked = true;
			this.checkRating.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkRating.Location = new System.Drawing.Point(232, 104);
			this.checkRating.Name = "checkRating";
			this.checkRating.Size = new System.Drawing.Size(72, 16);
			this.checkRating.TabIndex = 12;
			this.checkRating.Text = "Rating";
			// 
			// checkReview
			// 
			this.checkReview.Location = new System.Drawing.Point(0, 0);
			this.checkReview.Name = "checkReview";
			this.checkReview.TabIndex = 0;
			this.checkReview.Text = "Rating";
			// 
			// checkRuntime
			// 
			this.checkRuntime.Location = new System.Drawing.Point(0, 0);
			this.checkRuntime.Name = "checkRuntime";
			this.checkRuntime.TabIndex = 0;
			this.checkRuntime.Text = "Rating";
			// 
			// checkTag
			// 
			this.checkTag.Checked = true;
			this.checkTag.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkTag.Location = new System.Drawing.Point(232, 128);
			this.checkTag.Name = "checkTag";
			this.checkTag.Size = new System.Drawing.Size(72, 16);
			this.checkTag.TabIndex = 13;
			this.checkTag.Text = "Sub-title";
			// 
			// Grabmy
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(304, 462);
			this.Controls.Add(this.checkTag);
			this.Controls.Add(this.checkRating);
			this.Controls.Add(this.checkDuration);
			this.Controls.Add(this.checkDirector);
			this.Controls.Add(this.checkProduced);
			this.Controls.Add(this.checkCast);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.checkedListBox1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.button1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Grabmy";
			this.Text = "GrabMy";
			this.Load += new System.EventHandler(this.Form1_Load);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Grabmy());
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			// Cancelling the dialog leaves the list and text box unchanged.
			if(this.folderBrowserDialog1.ShowDialog(this)!=DialogResult.OK)
			{
				return;
			}
			this.textBox1.Text=folderBrowserDialog1.SelectedPath;
			
			
			// Items are never cleared, so repeated scans accumulate; the Contains check in
			// recurse_load_file_names keeps duplicates out.
			recurse_load_file_names(this.textBox1.Text);
		}

		private void folderBrowserDialog1_HelpRequest(object sender, System.EventArgs e)
		{
		
		}


		private void recurse_load_file_names(String path)
		{
			try 
			{
				String[] movies = System.IO.Directory.GetFiles(path,"*.avi");
		        String[] directories = System.IO.Directory.GetDirectories(path);
				
				String imgname;
				String myname;

				foreach (String movie in movies)
				{
					// Drops the four-character ".avi" extension to build the sibling names:
					// "D:\Movies\Heat.avi" gives "D:\Movies\Heat.jpg" and "D:\Movies\Heat.my".
					imgname=movie.Substring(0, movie.Length-4);
					imgname+=".jpg";

					myname=movie.Substring(0, movie.Length-4);
					myname+=".my";

					// A movie is listed, pre-checked, when either companion file is missing.
					if((!File.Exists(imgname) || !File.Exists(myname)) && !checkedListBox1.Items.Contains(movie))
					{
						checkedListBox1.Items.Add(movie,true);
					}					
				}

				foreach (String directory in directories)
				{
					recurse_load_file_names(directory);
				}

				
			} catch (Exception e) {
				Console.WriteLine("The file could not be read:");
				Console.WriteLine(e.Message);
			}
		}


		private void textBox1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			// The whole text is scanned as one directory; it is not split on semicolons.
			if(e.KeyCode==Keys.Enter)
			{
				recurse_load_file_names(this.textBox1.Text);
			}

		}

		/// <summary>
		/// Static thread body with no parameters, so it gets its target .jpg path from the registry
		/// value set by button2_Click.
		/// </summary>
		public static void ThreadProc()
		{
			int bytes;
			byte[] byteBlob = new byte[100000];
			byteBlob.Initialize();
			AmazonClass amazonc=new AmazonClass();

			String search_key;
			String poster_url;
			poster_url=null;
			String poster_file;

			Stream strm = null;
			FileStream fs = null;

			RegistryKey softKey=Registry.CurrentUser.OpenSubKey("GrabMy");
			search_key = (String)softKey.GetValue("path");
			softKey.Close();
			poster_file=search_key;
			// Keeps only the file name and drops ".jpg" for the search key: "D:\Movies\Heat.jpg"
			// becomes "Heat".
			int i=search_key.LastIndexOf(Path.DirectorySeparatorChar, search_key.Length-1, search_key.Length);
			search_key = search_key.Remove(0, i+1);
			search_key =search_key.Remove(search_key.Length-4,4);
			if(poster_file!="")
			{
				poster_url=amazonc.GetAmazonPosterUrl(search_key);
			}
			if(poster_url!="")
			{
				// Rebuilds the full poster path to write the download next to the movie.
				search_key=poster_file;
				search_key=search_key.Remove(search_key.Length-4,4);
				search_key+=".jpg";

				HttpWebRequest hwrq = (HttpWebRequest) WebRequest.Create(poster_url);
				hwrq.Timeout=25000;
				// Add a user agent header in case the requested URI contains a query.
				hwrq.UserAgent =@"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1)";
				try
				{
					HttpWebResponse hwrp = (HttpWebResponse) hwrq.GetResponse();

					strm = hwrp.GetResponseStream();
					fs = File.Create(search_key , 100000);

					// Copies the response in chunks of up to 99999 bytes through the 100000-byte
					// buffer until Read returns 0 at end of stream.
					do
					{
						bytes=strm.Read(byteBlob,0,99999);
						fs.Write(byteBlob, 0, bytes);
					}while(bytes!=0);
					fs.Close();
					// Clearing fs after a successful close is what tells the finally block not to
					// delete the finished poster.
					fs = null;
				}
				catch(WebException)
				{
					// Web or disk failures end the thread quietly; the movie simply gets no
					// poster.
					return;
				}
				catch(IOException)
				{
					return;
				}
				finally
				{
					// close the response, and drop a poster whose download broke off
					if(strm!=null)
					{
						strm.Close();
					}
					if(fs!=null)
					{
						fs.Close();
						File.Delete(search_key);
					}
				}
			}
		}


		private void button2_Click(object sender, System.EventArgs e)
		{
			String myname;
			int i;
			int last_separator;

			for(i=0;i<checkedListBox1.Items.Count;i++)
			{
				if(!checkedListBox1.GetItemChecked(i))
				{
					continue;
				}
                // A CheckedListBox allows a single selection, so after this call SelectedItems[0]
                // is item i; the code below reads the path from there.
                checkedListBox1.SetSelected(i, true);

				// make image url
				myname=checkedListBox1.SelectedItems[0].ToString();
				myname=myname.Remove(myname.Length-4,4);
				myname+=".jpg";
				
				if(!File.Exists(myname))
				{
					// The registry value is the only channel to ThreadProc, so it must be set
					// before the thread starts.
					RegistryKey softKey=Registry.CurrentUser.CreateSubKey("GrabMy");
					softKey.SetValue("path", myname);
					softKey.Close();

					Thread thread = new Thread(new ThreadStart(
						ThreadProc));

					thread.Start();

					// wait for thread to terminate
					thread.Join();

				}

				// make .my text file
				myname=checkedListBox1.SelectedItems[0].ToString();
				myname=myname.Remove(myname.Length-4,4);
				myname+=".my";
				if(!File.Exists(myname))
				{
					// Reduces "D:\Movies\Heat.my" to "Heat" as the IMDb search title.
					last_separator = myname.LastIndexOf(Path.DirectorySeparatorChar, myname.Length-1, myname.Length);
					myname = myname.Remove(0, last_separator+1);
					myname =myname.Remove(myname.Length-3,3);
					IMDb.IMDb _imdb= new IMDb.IMDb(myname,false,true,10000);
					IMDb.IMDb _movie = _imdb.GetFirstChoice();

					// No match means no .my file is written, so the movie stays listed on the next
					// scan.
					if ( _movie != null ) 
					{
						String[] storylines = _movie.GetPlotLongArray();
						String title = _movie.GetTitle();
						// Joining with "," inside quotes yields a quoted list once the surrounding
						// quotes are written, such as "Genre","Drama","Crime".
						String categories = _movie.GetGenre("\",\"");
						String director = _movie.GetDirector();
						String actors = _movie.GetCast(3, "\",\"");
						String produced = _movie.GetProduced();
						String rating = _movie.GetRating();
						String runtime = _movie.GetRuntime();
						String review = _movie.GetReview();
						String tagline = _movie.GetTagline();

						myname=checkedListBox1.SelectedItems[0].ToString();
						myname=myname.Remove(myname.Length-4,4);
						myname+=".my";						
						using (StreamWriter sw = new StreamWriter(myname))
						{
							// Title, overview, genre category, review and chain lines are always
							// written; the others depend on the checkboxes.
							sw.WriteLine("[1]");
							sw.Write("title=");
							sw.WriteLine(title);
							sw.Write("overview=");
							// The overview takes only the first plot entry, or stays empty when
							// there is none.
							if(storylines.Length!=0)
							{
								sw.WriteLine(storylines[0]);
							}
							else
							{
								sw.WriteLine();
							}
							if(checkTag.Checked)
							{
								sw.Write("subtitle=");
								sw.WriteLine(tagline);
							}
							if(checkProduced.Checked)
							{
								sw.Write("produced=");
								sw.WriteLine(produced);
							}
							if(checkDuration.Checked)
							{
								sw.Write("duration=");
								sw.WriteLine(runtime);
							}
							sw.Write("category=\"Genre\",\"");
							sw.Write(categories);
							sw.WriteLine("\"");

							if(checkCast.Checked)
								{
								sw.Write("people=\"Actors\",\"");
									sw.Write(actors);
								sw.WriteLine("\"");
							}
							if(checkDirector.Checked)
							{
								sw.Write("category=\"Director\",\"");
								sw.Write(director);
								sw.WriteLine("\"");
							}

							if(checkRating.Checked)
							{
								sw.Write("rating=\"");
								sw.Write(rating);
								sw.WriteLine("\"");
							}

							sw.Write("review=");
							sw.WriteLine(review);
							sw.Write("chain=\"Feature\",\"");
							myname=checkedListBox1.SelectedItems[0].ToString();
							// The chain line names the movie file itself, such as "Heat.avi",
							// without its folder.
							last_separator = myname.LastIndexOf(Path.DirectorySeparatorChar, myname.Length-1, myname.Length);
							myname = myname.Remove(0, last_separator+1);
							sw.Write(myname);
							sw.WriteLine("\"");
						}
					}
				}
			}
		}

		private void Form1_Load(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Wired to the Director box's CheckedChanged but empty; the box is only read when a .my
		/// file is written.
		/// </summary>
		private void checkBox1_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		private void checkBox2_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}

		/// <summary>
		/// Wired to the Produced box's CheckedChanged but empty; the box's state is read directly
		/// in button2_Click.
		/// </summary>
		private void checkProduced_CheckedChanged(object sender, System.EventArgs e)
		{
		
		}
	}
}
