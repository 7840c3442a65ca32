/*
 * Holds a user's profile as plain get-and-set properties with no checks on the values; a new
 * instance has empty strings, Color.Empty and age zero.
 */
using System.Drawing;

namespace KNLib
{
	public sealed class User
	{
		private int age;
		private string name;
		private Color color;
		private string channel;
		private string sex;

		/// <summary>
		/// Strings start empty rather than null, so readers need no null check unless a setter
		/// later assigns null.
		/// </summary>
		public User()
		{
			name = string.Empty;
			color = Color.Empty;
			channel = string.Empty;
			sex = string.Empty;
		}

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
			}
		}

		public Color Color
		{
			get
			{
				return color;
			}
			set
			{
				color = value;
			}
		}

		public string Channel
		{
			get
			{
				return channel;
			}
			set
			{
				channel = value;
			}
		}

		public int Age
		{
			get
			{
				return age;
			}
			set
			{
				age = value;
			}
		}

		public string Sex
		{
			get
			{
				return sex;
			}
			set
			{
				sex = value;
			}
		}
	}
}
