// Stand-in for the outside IMDb library, which read a movie's values from IMDb's web site.
// That site can't be reached here: this looks the title up in movies.txt, beside GrabMy.exe.
using System;
using System.Collections;
using System.IO;

namespace IMDb
{
	/// <summary>
	/// A search of movies.txt by title, or one movie of it: a line of fields split by tabs
	/// (title, produced, runtime, rating, director, tagline, review, genres, cast, plot), lists split by '|'.
	/// </summary>
	public class IMDb
	{
		private ArrayList found=new ArrayList();
		private String[] fields;

		/// <summary>
		/// Finds the movies whose title contains title, ignoring case; the flags and the timeout are not used here.
		/// </summary>
		public IMDb(String title, bool option1, bool option2, int timeout)
		{
			String list=Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "movies.txt");
			foreach(String line in File.ReadAllLines(list))
			{
				String[] movie=line.Split('\t');
				if(movie.Length==10 && movie[0].IndexOf(title, StringComparison.OrdinalIgnoreCase)!=-1)
				{
					found.Add(movie);
				}
			}
		}

		private IMDb(String[] movie)
		{
			fields=movie;
		}

		/// <summary>
		/// The first movie found, or null where there is none.
		/// </summary>
		public IMDb GetFirstChoice()
		{
			if(found.Count==0)
			{
				return null;
			}
			return new IMDb((String[])found[0]);
		}

		public String GetTitle()
		{
			return fields[0];
		}

		public String GetProduced()
		{
			return fields[1];
		}

		public String GetRuntime()
		{
			return fields[2];
		}

		public String GetRating()
		{
			return fields[3];
		}

		public String GetDirector()
		{
			return fields[4];
		}

		public String GetTagline()
		{
			return fields[5];
		}

		public String GetReview()
		{
			return fields[6];
		}

		public String GetGenre(String separator)
		{
			return String.Join(separator, fields[7].Split('|'));
		}

		/// <summary>
		/// The first count actors, joined by separator.
		/// </summary>
		public String GetCast(int count, String separator)
		{
			String[] cast=fields[8].Split('|');
			return String.Join(separator, cast, 0, Math.Min(count, cast.Length));
		}

		/// <summary>
		/// The plot, a paragraph to a string; none where the movie has no plot.
		/// </summary>
		public String[] GetPlotLongArray()
		{
			return fields[9].Split(new char[] {'|'}, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
