/*
 * Tests drive the Grabmy form through its private fields and handlers by reflection, each test in
 * a fresh temporary folder of empty movie files. Field, Call and Listed reach non-public instance
 * members by name, and GetMovieInfo chains the path box, the checks and the info button the way a
 * user would. The look-ups read movies.txt and posters/ beside the test binary, and one test swaps
 * AmazonClass's private static server URL and restores it afterwards. Parallel runs are off for
 * the assembly because tests share that static URL, GrabMy.ini and Application.OpenForms.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Amazon;
using WindowsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GrabMy.Tests
{
	/// <summary>
	/// The jobs of the GrabMy window, each run through the form's own handlers in a folder of its own.
	/// </summary>
	public class GrabmyTests : IDisposable
	{
		/// <summary>
		/// The "n" format gives 32 hex digits with no hyphens, so each test instance gets a folder
		/// of its own.
		/// </summary>
		private String folder=Path.Combine(Path.GetTempPath(), "grabmy"+Guid.NewGuid().ToString("n"));

		public GrabmyTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			// Recursive, so the .my and .jpg files the form writes go with the folder.
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Writes an empty file at a path relative to folder, creating its subfolders first, and
		/// returns the full path, which is the form the list shows.
		/// </summary>
		private String Movie(String name)
		{
			String file=Path.Combine(folder, name);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, "");
			return file;
		}

		private static Object Field(Grabmy form, String name)
		{
			// Only non-public instance fields are searched, so a renamed control gives null here
			// and the cast or GetValue then throws.
			return typeof(Grabmy).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		private static void Call(Grabmy form, String name, params Object[] args)
		{
			// An exception thrown inside the handler comes out wrapped in a
			// TargetInvocationException.
			typeof(Grabmy).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		private static String[] Listed(Grabmy form)
		{
			return ((CheckedListBox)Field(form, "checkedListBox1")).Items.Cast<Object>().Select(o => o.ToString()).ToArray();
		}

		/// <summary>
		/// Types the folder in the path box and presses Enter, unchecks Casablanca, then gets the movie info.
		/// </summary>
		private Grabmy GetMovieInfo(bool cast)
		{
			Grabmy form=new Grabmy();
			((CheckBox)Field(form, "checkCast")).Checked=cast;
			((TextBox)Field(form, "textBox1")).Text=folder;
			// Only Enter fills the list; the test at 319 shows that another key leaves it empty.
			Call(form, "textBox1_KeyUp", null, new KeyEventArgs(Keys.Enter));
			CheckedListBox list=(CheckedListBox)Field(form, "checkedListBox1");
			for(int i=0;i<list.Items.Count;i++)
			{
				// Every movie but Casablanca stays checked, so tests can show that an unchecked
				// movie gets no files.
				list.SetItemChecked(i, !list.Items[i].ToString().Contains("Casablanca"));
			}
			Call(form, "button2_Click", null, EventArgs.Empty);
			return form;
		}

		[Fact]
		public void StartOpensTheWindowWithItsIcon()
		{
			using (Grabmy form=new Grabmy())
			{
				Assert.Equal("GrabMy", form.Text);
				Assert.Equal(16, form.Icon.Width);
			}
		}

		[Fact]
		public void IniSetsTheFoldersAndTheOptionBoxes()
		{
			// The ini goes beside the executable, and the finally block deletes it so that later
			// tests start without it.
			String ini=Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GrabMy.ini");
			String first=Path.Combine(folder, "first");
			String second=Path.Combine(folder, "second");
			String a=Movie("first/a.avi");
			String b=Movie("second/b.avi");
			// Two folders joined by ';', and zeros for the six option boxes; "sub-title" is the
			// key that the loop below checks against checkTag.
			File.WriteAllLines(ini, new String[] { "path="+first+";"+second, "cast=0", "produced=0", "director=0", "duration=0", "rating=0", "sub-title=0" });
			try
			{
				using (Grabmy form=new Grabmy())
				{
					// The order of the folders in the box is not fixed, so it is sorted before
					// comparing.
					Assert.Equal(new String[] { first, second }, ((TextBox)Field(form, "textBox1")).Text.Split(';').OrderBy(p => p));
					Assert.Equal(new String[] { a, b }, Listed(form));
					foreach (String box in new String[] { "checkCast", "checkProduced", "checkDirector", "checkDuration", "checkRating", "checkTag" })
					{
						Assert.False(((CheckBox)Field(form, box)).Checked, box);
					}
				}
			}
			finally
			{
				File.Delete(ini);
			}
		}

		[Fact]
		public void EnterListsTheMoviesThatLackAPosterOrAnInfoFile()
		{
			String bare=Movie("bare.avi");
			String posterOnly=Movie("poster.avi");
			// Only a movie lacking its .jpg or its .my is listed: "both" has both and is left out,
			// while "deep" has only a .my and is found two folders down.
			Movie("poster.jpg");
			Movie("both.avi");
			Movie("both.jpg");
			Movie("both.my");
			String deep=Movie("sub/deep/deep.avi");
			Movie("sub/deep/deep.my");
			using (Grabmy form=new Grabmy())
			{
				((TextBox)Field(form, "textBox1")).Text=folder;
				Call(form, "textBox1_KeyUp", null, new KeyEventArgs(Keys.A));
				Assert.Empty(Listed(form));
				Call(form, "textBox1_KeyUp", null, new KeyEventArgs(Keys.Enter));
				Assert.Equal(new String[] { bare, posterOnly, deep }.OrderBy(p => p), Listed(form).OrderBy(p => p));
			}
		}

		[Fact]
		public void ChoseFolderListsTheChosenFolder()
		{
			String movie=Movie("chosen/movie.avi");
			using (Grabmy form=new Grabmy())
			using (Timer close=new Timer())
			{
				((FolderBrowserDialog)Field(form, "folderBrowserDialog1")).SelectedPath=Path.Combine(folder, "chosen");
				close.Interval=500;
				// ShowDialog blocks this thread, so the timer's ticks are what close the open
				// dialog, every 500 ms.
				close.Tick += delegate
				{
					foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
					{
						dialog.DialogResult=DialogResult.OK;
					}
				};
				close.Start();
				Call(form, "button1_Click", null, EventArgs.Empty);
				Assert.Equal(Path.Combine(folder, "chosen"), ((TextBox)Field(form, "textBox1")).Text);
				Assert.Equal(new String[] { movie }, Listed(form));
			}
		}

		[Fact]
		public void GetMovieInfoDownloadsTheFoundPosters()
		{
			Movie("The Matrix.avi");
			Movie("Nobody Knows This.avi");
			Movie("Casablanca.avi");
			GetMovieInfo(true).Dispose();
			String poster=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posters", "The Matrix.jpg");
			// The downloaded poster must match the file in posters/ byte for byte.
			Assert.Equal(File.ReadAllBytes(poster), File.ReadAllBytes(Path.Combine(folder, "The Matrix.jpg")));
			Assert.False(File.Exists(Path.Combine(folder, "Nobody Knows This.jpg")));
			Assert.False(File.Exists(Path.Combine(folder, "Casablanca.jpg")) || File.Exists(Path.Combine(folder, "Casablanca.my")));
		}

		[Fact]
		public void GetMovieInfoKeepsNoPosterWhoseDownloadBreaksOff()
		{
			Movie("The Matrix.avi");
			FieldInfo server=typeof(AmazonClass).GetField("server", BindingFlags.NonPublic | BindingFlags.Static);
			Object served=server.GetValue(null);
			TcpListener broken=new TcpListener(IPAddress.Loopback, 0);
			broken.Start();
			// Serve returns the cached URL, so the download goes to this listener instead of the
			// poster server.
			server.SetValue(null, "http://127.0.0.1:"+((IPEndPoint)broken.LocalEndpoint).Port+"/");
			new System.Threading.Thread(delegate()
			{
				using (TcpClient client=broken.AcceptTcpClient())
				{
					// The chunk header promises 0x400 = 1024 bytes but only four follow before the
					// connection closes, so the download breaks off partway.
					byte[] part=Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n400\r\nJFIF");
					client.GetStream().Read(new byte[4096], 0, 4096);
					client.GetStream().Write(part, 0, part.Length);
				}
			}).Start();
			try
			{
				GetMovieInfo(true).Dispose();
			}
			finally
			{
				// Puts back the earlier value, which is null if no poster server was started yet,
				// so a later call starts one.
				server.SetValue(null, served);
				broken.Stop();
			}
			Assert.False(File.Exists(Path.Combine(folder, "The Matrix.jpg")));
			// A failed poster download still leaves the info file written.
			Assert.True(File.Exists(Path.Combine(folder, "The Matrix.my")));
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void GetMovieInfoWritesTheInfoFilesOfTheFoundMovies(bool cast)
		{
			Movie("alien.avi");
			Movie("metropolis.avi");
			Movie("Nobody Knows This.avi");
			GetMovieInfo(cast).Dispose();
			String[] written=File.ReadAllLines(Path.Combine(folder, "alien.my"));
			String[] expected=new String[] { "[1]", "title=Alien",
				"overview=The crew of a space freighter answers a distress call and takes a deadly creature aboard.",
				"subtitle=In space no one can hear you scream.", "produced=1979", "duration=117 min",
				"category=\"Genre\",\"Horror\",\"Sci-Fi\"", "people=\"Actors\",\"Sigourney Weaver\",\"Tom Skerritt\",\"John Hurt\"",
				"category=\"Director\",\"Ridley Scott\"", "rating=\"8.5\"", "review=Slow, tense and frightening.", "chain=\"Feature\",\"alien.avi\"" };
			// Without cast the "people=" line is simply missing; the other lines keep their order.
			Assert.Equal(expected.Where(line => cast || !line.StartsWith("people=")), written);
			// Skip(1) passes over the "[1]" line; an empty plot gives an empty "overview=".
			Assert.Equal(new String[] { "title=Metropolis", "overview=", "subtitle=A city of tomorrow." },
				File.ReadAllLines(Path.Combine(folder, "metropolis.my")).Skip(1).Take(3));
			Assert.False(File.Exists(Path.Combine(folder, "Nobody Knows This.my")));
		}
	}
}
