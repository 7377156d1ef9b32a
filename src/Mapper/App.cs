/*
 * Starts the mapper form, first opening the repository named by a single argument; more than one
 * argument shows usage and exits.
 */
using System;
using System.Windows.Forms;
using DomainObjects.Mapper;

namespace Mapper
{
	class App
	{
		[STAThread]
		static void Main(string [] args)
		{
			if (args.Length > 1)
			{
				System.Windows.Forms.MessageBox.Show("usage: mapper.exe [repositoryFile]", "Mapper");
				return;
			}
			MapperForm mapperForm = new MapperForm();

			if (args.Length == 1)
			{
				mapperForm.OpenDescriptorRepository(args[0]);
			}

			Application.Run(mapperForm);
		}
	}
}
