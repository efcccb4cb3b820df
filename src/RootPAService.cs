using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using System.Reflection;

namespace RootPaApp
{
	public struct User
	{
		public string Username;
		public string Password;
		public bool OEM;
		public bool DEVELOPER;

		public User(string Username, string Password, bool OEM, bool DEVELOPER)
		{
			this.Username = Username;
			this.Password = Password;
			this.OEM = OEM;
			this.DEVELOPER = DEVELOPER;
		}
	}

	// this code wraps the MC-API

	// This defines the MC message header common part.
	public struct CommonMessage
	{
		public bool ignoreError;
		public uint ret;
		public uint intRet;
		public uint id;
	}

	/// <summary>
	/// Sequential layout keeps the fields in the order they are declared. Reordering length,
	/// contentP or hdr changes the memory layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct CmpCommand
	{
		public uint length;
		public byte[] contentP;
		public CommonMessage hdr;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CmpMessage
	{
		public uint length;
		public IntPtr contentP;
		public CommonMessage hdr;
	}

	/// <summary>
	/// Sessions are required and a callback contract is declared, so the configured binding must
	/// support duplex sessions. Otherwise the ServiceHost fails to open.
	/// </summary>
	[System.ServiceModel.ServiceContract(
		Name = "Service",
		Namespace = "RootPA.RootPAServiceIfc",
		SessionMode = System.ServiceModel.SessionMode.Required,
		CallbackContract = typeof(RootPAServiceCallbackIfc))]
	public interface RootPAServiceIfc
	{
		[System.ServiceModel.OperationContract]
		CommandResult isRootContainerRegistered(out bool result);

		[System.ServiceModel.OperationContract]
		CommandResult isSPContainerRegistered(uint spid, out bool result);

		[System.ServiceModel.OperationContract]
		CommandResult getVersion(out mcVersionInfo_t version);

		[System.ServiceModel.OperationContract]
		CommandResult getDeviceId(out byte[] suid);

		[System.ServiceModel.OperationContract]
		CommandResult acquireLock();

		[System.ServiceModel.OperationContract]
		CommandResult releaseLock();

		[System.ServiceModel.OperationContract]
		CommandResult executeCmpCommands(CmpCommand[] commands, out CmpCommand[] responses);

		[System.ServiceModel.OperationContract]
		CommandResult doProvisioning(uint spid);

		[System.ServiceModel.OperationContract]
		CommandResult getSPContainerStructure(uint spid, out SpContainerStructure cs);

		[System.ServiceModel.OperationContract]
		CommandResult getSPContainerState(uint spid, out SPContainerState state);

		[System.ServiceModel.OperationContract]
		CommandResult SetSEaddress(string address);
	}

	public interface RootPAServiceCallbackIfc
	{
		/// <summary>
		/// One-way callbacks return without waiting for the client, so sending progress does not
		/// block on the client's reply.
		/// </summary>
		[System.ServiceModel.OperationContract(IsOneWay = true)]
		void NotifyProvisioningState(ProvisioningState state, int error);

		[System.ServiceModel.OperationContract(IsOneWay = true)]
		void FeedbackTrustlet(byte[] trustlet);

	}

	// values must match the Java code
	public enum ProvisioningState
	{
		CONNECTING_SERVICE_ENABLER = 1,
		AUTHENTICATING_SOC = 2,
		CREATING_ROOT_CONTAINER = 3,
		AUTHENTICATING_ROOT = 4,
		CREATING_SP_CONTAINER = 5,
		FINISHED_PROVISIONING = 6,
		ERROR_STATE = 7,
		UNREGISTERING_ROOT_CONTAINER = 8,

		// don't change the following values
		PROVISIONING_STATE_INSTALL_TRUSTLET = 0xFEAD,
			PROVISIONING_STATE_THREAD_EXITING = 0xDEAD
	}

	/// <summary>
	/// Only the first member has an explicit value, and the rest count up from it (SP_LOCKED = 1
	/// through ROOT_SP_LOCKED = 6). Inserting or reordering members shifts every later value.
	/// </summary>
	public enum SPContainerState
	{
		DOES_NOT_EXIST = 0,
		SP_LOCKED,
		ROOT_LOCKED,
		UNDEFINED,
		REGISTERED,
		ACTIVATED,
		ROOT_SP_LOCKED
	}

	// values must match the ContainerState enum in Java code
	public enum TrustletContainerState
	{
		UNDEFINED = 0,
		REGISTERED = 1,
		ACTIVATED = 2,
		SP_LOCKED = 3	// SP has locked this container, but Trustlet is running.
						   // locking SP may not activate or unlock containers
	};

	public enum mcContainerState_t
	{
		MC_CONT_STATE_UNREGISTERED = 0, //!< the SP containers state is "Unregistered": MobiCore has No knowledge of this container and SW load.
		MC_CONT_STATE_REGISTERED = 1, //!< the SP containers state is "Registered": MobiCore has created internally necessary structures for SW load.
		MC_CONT_STATE_ACTIVATED = 2, //!< the SP containers state is "Activated": the SW load has been loaded into the secure container
		MC_CONT_STATE_ROOT_LOCKED = 3, //!< the SP containers state is "Root-locked": A Root container has been activated andthis container has been loaded within it.
		MC_CONT_STATE_SP_LOCKED = 4, //!< the SP containers state is "SP-locked": A SP Trustlet is running and has locked this container
		MC_CONT_STATE_ROOT_SP_LOCKED = 5,
		MC_CONT_ATTRIB_SPACER = 31
	}

	public struct mcSuid_t
	{
        public UInt32 sipId;  //!< System/Silicon provider ID that the device uses for the trusted execution environment. 
		public suidData_t suidData;       //!< Silicon specific part of SUID for this device.
	}

	public struct SpContainerStructure
	{
		public int state;
		public int nbrOfTlts;

		/// <summary>
		/// SizeConst fixes the marshalled array at 16 entries, whatever nbrOfTlts says.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public TltContainerData[] tltContainers;
	}

	public struct TltContainerData
	{
		public mcUuid_t uuid;
		public int state;
	}

	// request data configurator for OnTaDataRequest
	// values must match the Java code
	public enum TltInstallationRequestDataType
	{
		REQUEST_DATA_NO_DATA = 0,
		REQUEST_DATA_TLT = 1,
		REQUEST_DATA_KEY = 2
	}


	/// <summary>
	/// Main and the installer both use thisService. Main assigns it before Run, and startThread
	/// relies on it to stop the service when the host fails to open.
	/// </summary>
	class RootPaWindowsService : ServiceBase
	{
		private Thread _myThread;
		// set by OnStop, so that a stop during the start delay ends startThread before it installs or opens a host
		private readonly ManualResetEvent _stopping = new ManualResetEvent(false);
		public ServiceHost serviceHost = null;

		public static ServiceBase thisService = null;


		public RootPaWindowsService()
		{
			// Name the Windows Service
			ServiceName = "tbaseprovisioning";
			// Without CanShutdown set, the service control manager never calls OnShutdown.
			CanShutdown = true;
		}

		public static void Main()
		{
			thisService = new RootPaWindowsService();

			Run(thisService);
		}


		/// <summary>
		/// The work runs on a separate thread so OnStart returns straight away. Otherwise the
		/// 40-second wait would keep the service from finishing its start within the service
		/// control manager's time limit.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			_myThread = new Thread(startThread);

			_myThread.Start();
		}

		public void startThread()
		{
			// delay this thread to let the environment finish loading before writing any logs/events
			if (_stopping.WaitOne(40000))
			{
				return;
			}

			// If a host is left over from an earlier start, it is closed before a new one is made.
			if (serviceHost != null)
			{
				serviceHost.Close();
			}

			DependencyInstallation dependencyInstallation = new DependencyInstallation();

			// Version Info
			System.Version assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;

			// The log directory is set before the first Log.d, so every entry, including the
			// version line, goes under the system root.
			Log.SetLogDir(dependencyInstallation.getSystemRoot() + "RootPA Logs");
			Log.d("-------------------- START --------------------");
			Log.d("RootPA Assembly Version " + assemblyVersion.ToString());
			// Dependencies are installed before the host opens, so no client can connect before
			// setup has finished.
			dependencyInstallation.DoInstallation();

			Log.d("------------------ EXECUTING ------------------");
			Log.d("Starting Session");

			try
			{
				serviceHost = new ServiceHost(typeof(RootPAService));
				serviceHost.Open();
			}
			catch (Exception ex)
			{

				Log.e("Starting service failed:");
				Log.e(ex.ToString());

				// A host that fails to open stops the whole service rather than leaving it running
				// with no endpoint.
				thisService.Stop();
			}
		}

		protected override void OnStop()
		{
			Log.d("Closing Session");
			_stopping.Set();
			// A start thread already past its delay is let finish, so the host it opens is closed here.
			if (_myThread != null && _myThread != Thread.CurrentThread)
			{
				_myThread.Join();
			}
			if (serviceHost != null)
			{
				serviceHost.Close();
				// Clearing the field keeps a later start or stop from closing the same host twice.
				serviceHost = null;
			}
		}

		protected override void OnShutdown()
		{
			// This method is invoked when the system is shutting down.
			Log.d("Shutting Down Session");
			Log.d("--------------------- END ---------------------");
			// Shutdown only writes log entries and does not close serviceHost itself.
			base.OnShutdown();

		}
	}

	/// <summary>
	/// One instance serves each client session; the lock is held by one session at a time.
	/// </summary>
	public class RootPAService : RootPAServiceIfc
	{
		private static RootPAService lockHolder = null;

		private static CommandResult ToResult(int ret)
		{
			return Enum.IsDefined(typeof(CommandResult), ret) ? (CommandResult)ret : CommandResult.ROOTPA_ERROR_INTERNAL;
		}

		// the state of T that has the device state's name, else otherwise
		private static T ToState<T>(int mcState, T otherwise) where T : struct
		{
			T state;
			string name = ((mcContainerState_t)mcState).ToString().Replace("MC_CONT_STATE_", "");
			return Enum.IsDefined(typeof(T), name) && Enum.TryParse(name, out state) ? state : otherwise;
		}

		public CommandResult isRootContainerRegistered(out bool result)
		{
			mcContainerState_t state;
			CommandResult ret = ToResult(McApi.getRootContainerState(out state));
			result = ret == CommandResult.ROOTPA_OK && state != mcContainerState_t.MC_CONT_STATE_UNREGISTERED;
			return ret;
		}

		public CommandResult isSPContainerRegistered(uint spid, out bool result)
		{
			SPContainerState state;
			CommandResult ret = getSPContainerState(spid, out state);
			result = ret == CommandResult.ROOTPA_OK && state != SPContainerState.DOES_NOT_EXIST;
			return ret;
		}

		public CommandResult getVersion(out mcVersionInfo_t version)
		{
			return ToResult(McApi.getVersion(out version));
		}

		public CommandResult getDeviceId(out byte[] suid)
		{
			mcSuid_t id;
			CommandResult ret = ToResult(McApi.getSuid(out id));
			suid = ret == CommandResult.ROOTPA_OK ? BitConverter.GetBytes(id.sipId).Concat(id.suidData.data).ToArray() : null;
			return ret;
		}

		public CommandResult acquireLock()
		{
			RootPAService holder = Interlocked.CompareExchange(ref lockHolder, this, null);
			return holder == null || holder == this ? CommandResult.ROOTPA_OK : CommandResult.ROOTPA_ERROR_LOCK;
		}

		public CommandResult releaseLock()
		{
			return Interlocked.CompareExchange(ref lockHolder, null, this) == this ? CommandResult.ROOTPA_OK : CommandResult.ROOTPA_ERROR_LOCK;
		}

		public CommandResult executeCmpCommands(CmpCommand[] commands, out CmpCommand[] responses)
		{
			return ToResult(McApi.executeCmpCommands(commands, out responses));
		}

		// each step comes back to the calling session; a trustlet that the Service Enabler hands out as well
		public CommandResult doProvisioning(uint spid)
		{
			RootPAServiceCallbackIfc callback = OperationContext.Current.GetCallbackChannel<RootPAServiceCallbackIfc>();
			return ToResult(McApi.provision(spid, (state, error, tltInfo) =>
			{
				if (state == ProvisioningState.PROVISIONING_STATE_INSTALL_TRUSTLET)
				{
					tltInfo_t tlt = (tltInfo_t)Marshal.PtrToStructure(tltInfo, typeof(tltInfo_t));
					byte[] trustlet = new byte[tlt.trustletSize];
					Marshal.Copy(tlt.trustletP, trustlet, 0, trustlet.Length);
					callback.FeedbackTrustlet(trustlet);
				}
				else
				{
					callback.NotifyProvisioningState(state, error);
				}
			}));
		}

		// the container's state and its trustlets' as the client reads them
		public CommandResult getSPContainerStructure(uint spid, out SpContainerStructure cs)
		{
			CommandResult ret = ToResult(McApi.getSpContainerStructure(spid, out cs));
			cs.state = cs.state == (int)mcContainerState_t.MC_CONT_STATE_UNREGISTERED ? (int)SPContainerState.DOES_NOT_EXIST : (int)ToState(cs.state, SPContainerState.UNDEFINED);
			for (int i = 0; i < cs.nbrOfTlts; i++)
			{
				cs.tltContainers[i].state = (int)ToState(cs.tltContainers[i].state, TrustletContainerState.UNDEFINED);
			}
			return ret;
		}

		public CommandResult getSPContainerState(uint spid, out SPContainerState state)
		{
			SpContainerStructure cs;
			CommandResult ret = getSPContainerStructure(spid, out cs);
			state = (SPContainerState)cs.state;
			return ret;
		}

		public CommandResult SetSEaddress(string address)
		{
			return ToResult(McApi.setSeAddress(address));
		}
	}
}
