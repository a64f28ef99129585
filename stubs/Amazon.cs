// Stand-in for the outside Amazon library, which asked Amazon's web service for a movie's poster.
// That service can't be reached here: this finds the poster among the images in posters/, beside GrabMy.exe,
// and serves it itself over HTTP on 127.0.0.1.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Amazon
{
	/// <summary>
	/// Poster look-up by a movie's name.
	/// </summary>
	public class AmazonClass
	{
		private static String folder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posters");
		private static String server;
		private static Object starting=new Object();

		/// <summary>
		/// The URL of the poster whose file name, without its extension, is name, ignoring case; "" where there is none.
		/// </summary>
		public String GetAmazonPosterUrl(String name)
		{
			foreach(String poster in Directory.GetFiles(folder))
			{
				if(String.Compare(Path.GetFileNameWithoutExtension(poster), name, true)==0)
				{
					return Serve()+Uri.EscapeDataString(Path.GetFileName(poster));
				}
			}
			return "";
		}

		/// <summary>
		/// Starts, once, the server of posters/ on a free port of 127.0.0.1, and gives its URL.
		/// </summary>
		private static String Serve()
		{
			lock(starting)
			{
				if(server==null)
				{
					TcpListener free=new TcpListener(IPAddress.Loopback, 0);
					free.Start();
					int port=((IPEndPoint)free.LocalEndpoint).Port;
					free.Stop();
					String url="http://127.0.0.1:"+port+"/";
					HttpListener listener=new HttpListener();
					listener.Prefixes.Add(url);
					listener.Start();
					Thread thread=new Thread(new ParameterizedThreadStart(Answer));
					thread.IsBackground=true;
					thread.Start(listener);
					server=url;
				}
				return server;
			}
		}

		private static void Answer(Object listener)
		{
			while(true)
			{
				HttpListenerContext context=((HttpListener)listener).GetContext();
				String poster=Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
				if(File.Exists(poster))
				{
					byte[] image=File.ReadAllBytes(poster);
					context.Response.ContentType="image/jpeg";
					context.Response.OutputStream.Write(image, 0, image.Length);
				}
				else
				{
					context.Response.StatusCode=404;
				}
				context.Response.Close();
			}
		}
	}
}
