using System;
using System.Collections.Generic;

namespace MailMigrator.Utils
{
	/// <summary>
	/// Command line arguments. Parses.
	/// </summary>
	public sealed class CmdArgsParser
	{
		// List of args, not trimmed by any names
		private List<string> m_args = new List<string>();

		// List of of names and values
		private Dictionary<string, string> m_values = new Dictionary<string, string>();

		// used arguments, to see if argument have used
		private HashSet<string> m_usedArgs = new HashSet<string>();

		/// <summary>
		/// Parses arguments. Call SetNames after
		/// </summary>
		/// <param name="args">Args</param>
		public CmdArgsParser(string[] args)
		{
			foreach(string arg in args)
			{
				string name = null;
				string val = null;

				// Only the first '=' splits: "a=b=c" gives name "a" and value "b=c"; "=x", with
				// pos 0, stays a whole name with a null value.
				int pos = arg.IndexOf('=');
				if(pos > 0)
				{
					name = arg.Substring(0, pos);
					val = arg.Substring(pos + 1);
				}
				else
				{
					name = arg;
				}
				
				// Names must be unique, with or without a value: "a=1 a=2" and "a a" both throw.
				if (m_values.ContainsKey(name))
				{
					throw new CommandLineArgumentException(String.Format("Duplicate parameter {0}", name));
				}

				// m_args keeps names only; a value lives in m_values.
				this.m_args.Add(name);
				m_values.Add(name, val);
			}
		}

		/// <summary>
		/// Rename arguments. Index is previous value
		/// </summary>
		/// <param name="names">New names</param>
		public void SetNames(string[] names)
		{
			// Index 0 is skipped. For "copy src dst", SetNames({"from","to"}) gives from="src" and
			// to="dst".
			int i = 1;
			foreach (string name in names)
			{
				if (i < this.m_args.Count)
				{
					// Overwrites an entry of the same name; the value is the positional argument's
					// text.
					m_values[name] = this.m_args[i];
					// Named, the positional argument is no longer unknown.
					m_usedArgs.Add(this.m_args[i]);
				}
				else
				{
					// A name without a matching argument still exists, with a null value, so
					// Contains returns true.
					m_values[name] = null;
				}
				i++;
			}
		}

		/// <summary>
		/// Count of arguments
		/// </summary>
		/// <value>Count of arguments</value>
		public int Count
		{
			get {return this.m_args.Count;}
		}

		/// <summary>
		/// Unnamed parameters
		/// </summary>
		/// <param name="index">index</param>
		/// <value>value</value>
		public string this[int index]
		{
			// Reading by index does not mark the argument as used.
			get {return this.m_args[index];}
		}

		/// <summary>
		/// Returns index for argument, where name parts of value
		/// </summary>
		/// <param name="name">argument name</param>
		/// <returns>index</returns>
		/// <remarks>For example for argument 'a1=a2', 
		/// index for name a1, is index of argument</remarks>
		public int Index(string name)
		{
			return this.m_args.IndexOf(name);
		}

		/// <summary>
		/// Named parameter
		/// </summary>
		/// <param name="name">Parameter name</param>
		/// <value>Parameter value</value>
		public string this[string name]
		{
			get 
			{
				if (!m_values.ContainsKey(name))
				{
					throw new CommandLineArgumentException(String.Format("Missing expected parameter {0}", name));
				}
				else
				{
					// Only a named read marks an argument as used; Contains does not.
					m_usedArgs.Add(name);
					return m_values[name];
				}
			}
		}

		/// <summary>
		/// Returns true, if argument names presents, in command line
		/// </summary>
		/// <param name="name">argument name</param>
		/// <returns><c>true</c>, if argument available</returns>
		public bool Contains(string name)
		{
			return this.m_values.ContainsKey(name);
		}

		/// <summary>
		/// Returns names
		/// </summary>
		/// <value>Argument names</value>
		public ICollection<string> Names
		{
			// The live list itself is returned, so changes by the caller reach the parser.
			get {return this.m_args;}
		}

		/// <summary>
		/// Check for unknown arguments. Parameter value with name use
		/// </summary>
		public void CheckUnusedArguments()
		{
			// Every argument, index 0 included, must have been read by name or named through
			// SetNames, or this throws.
			foreach(string name in this.m_args)
			{
				if (!this.m_usedArgs.Contains(name))
				{
					throw new CommandLineArgumentException(String.Format("Unknown argument {0}", name));
				}
			}
		}
	}

	/// <summary>
	/// Invalid command line 
	/// </summary>
	public class CommandLineArgumentException : Exception
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message">Error description</param>
		public CommandLineArgumentException(string message) : base(message)
		{
		}
	}
}
