using System;
using System.IO;
using System.Reflection;
using System.Collections;
using MailMigrator.Core.Logging;

namespace MailMigrator.Utils
{
	public class AssemblyLoader
	{
		/// <summary>
		/// Null until the first assembly loads; holds every assembly loaded through this class.
		/// </summary>
		private static ArrayList m_assemblies = null; 

		static AssemblyLoader()
		{
			// Runs once, before the first LoadAssembly, so the handler is in place for
			// dependencies of loaded assemblies.
			System.AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(AssemblyResolver);
		}

		/// <summary>
		/// Load assemly from file
		/// </summary>
		/// <param name="fileName">Full path for assembly</param>
		public static Assembly LoadAssembly(string fileName)
		{
			/*Есть маленький шанс, что в процессе инициализации завалиться загрузка.
			 * Но решил пойти на это, так как надо, что-бы вузы маялись именно во время
			 * работы, а не перед*/
			if (File.Exists(fileName))
			{
				// A missing file or a failed load is logged and yields null.
				try
				{
					Assembly asb = Assembly.LoadFrom(fileName);
					if (m_assemblies == null)
						m_assemblies = new ArrayList();

					m_assemblies.Add(asb);
					return asb;
				}
				catch(Exception e)
				{
					Logger.Debug("AssemblyLoader::LoadAssembly failed: {0}", e.Message);
					Logger.IgnoreException(e);
				}					
			}

			return null;
		}

		private static Assembly AssemblyResolver(object sender, ResolveEventArgs args)
		{			
			Assembly asb = null;
			// "Name, Version=..., Culture=..." leaves the simple name in the first part.
			string[] nameParts = args.Name.Split(new char[]{','});
			string name = nameParts[0];

			if (m_assemblies != null)
			{
				for (int i = 0; i < m_assemblies.Count; i++)
				{
					asb = m_assemblies[i] as Assembly;
					// Matches case-insensitively against the file name, without extension, of each
					// loaded assembly.
					if (asb != null && String.Compare(name, Path.GetFileNameWithoutExtension(asb.Location), true) == 0)
						return asb;

					asb = null;
				}
			}

			if (String.Compare(Path.GetExtension(name), ".dll") != 0)
				name += ".dll";

			if (asb == null)
			{
				// Falls back to the system directory only; a load there is also added to the list.
				string fileName = Path.Combine(Environment.SystemDirectory, name);
				asb = LoadAssembly(fileName);
			}

			if (asb == null)
				Logger.Error("Could not load assembly '{0}'", name);

			return asb; 
		}
	}
}
