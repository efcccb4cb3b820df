using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;



namespace RootPaApp
{
	// Provide the ProjectInstaller class which allows you to install 
	// the Windows Service. ProjectInstaller should be public.

	[RunInstallerAttribute(true)]
	public class ProjectInstaller : Installer
	{
		// Constructor of the ProjectInstaller. 
		// You may misstake it to be the constructor of the service 
		//that the application will host. However it is the constructor 
		// of the class that provides the install for the service application.
		private ServiceProcessInstaller process;
		private ServiceInstaller service;

		/// <summary>
		/// The installer registers the service under the same name that RootPaWindowsService sets
		/// in its constructor. If the two names differ, the service control manager cannot match
		/// the installed entry to the running service.
		/// </summary>
		public ProjectInstaller()
		{
			// instantiate the process of the Installer
			process = new ServiceProcessInstaller();
			// give services elevated permissions
			process.Account = ServiceAccount.LocalSystem;

			//instantiate the service of the Installer
			service = new ServiceInstaller();
			// name the service the same as the name defined in the service project
			service.ServiceName = "tbaseprovisioning";


			// add the process and service to the Installer collection
			Installers.Add(process);
			// Both installers have to be added. The process installer sets the account the service
			// runs under, and the service installer sets its name.
			Installers.Add(service);
		}
	}
}
