/*
 * Integration tests that start the RootPA service once per test class through the Service fixture
 * and call it over an unsecured net.tcp duplex channel on port 9123. Each test opens its own
 * channels with Connect, optionally passing a Callback that records the provisioning states, error
 * codes and trustlets the service pushes back. The tests cover the startup log, device queries,
 * the session lock, CMP round trips, and provisioning with and without a reachable Service
 * Enabler. For the reachable case, a local HTTP server on port 9124 serves files from a temporary
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace RootPaApp.Tests
{
	// the service as startThread hosts it, once for all the tests
	public class Service : IDisposable
	{
		private readonly RootPaWindowsService service = new RootPaWindowsService();

		public Service()
		{
			service.startThread();
		}

		public void Dispose()
		{
			// Closing the host stops the endpoint after every test of the class has run.
			service.serviceHost.Close();
		}
	}

	/// <summary>
	/// Each notification is recorded under a lock on the instance because callbacks and the test's
	/// reads can run on different threads. States and Errors are appended together, so the same
	/// index in both belongs to one notification.
	/// </summary>
	public class Callback : RootPAServiceCallbackIfc
	{
		public readonly List<ProvisioningState> States = new List<ProvisioningState>();
		public readonly List<int> Errors = new List<int>();
		public readonly List<byte[]> Trustlets = new List<byte[]>();

		public void NotifyProvisioningState(ProvisioningState state, int error)
		{
			lock (this) { States.Add(state); Errors.Add(error); }
		}

		public void FeedbackTrustlet(byte[] trustlet)
		{
			lock (this) { Trustlets.Add(trustlet); }
		}

		public void WaitForExit()
		{
			// Waits up to 10 seconds for PROVISIONING_STATE_THREAD_EXITING, the last state of each
			// run, and fails the test otherwise.
			Assert.True(SpinWait.SpinUntil(() => { lock (this) return States.Contains(ProvisioningState.PROVISIONING_STATE_THREAD_EXITING); }, 10000));
		}
	}

	public class ServiceTests : IClassFixture<Service>
	{
		private const CommandResult OK = CommandResult.ROOTPA_OK;

		/// <summary>
		/// Each call builds a new factory and channel, so two results act as separate sessions; the
		/// lock test relies on this.
		/// </summary>
		private static RootPAServiceIfc Connect(Callback callback = null)
		{
			return new DuplexChannelFactory<RootPAServiceIfc>(new InstanceContext(callback ?? new Callback()),
				new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:9123/RootPA").CreateChannel();
		}

		private static SPContainerState StateOf(RootPAServiceIfc client, uint spid)
		{
			SPContainerState state;
			Assert.Equal(OK, client.getSPContainerState(spid, out state));
			return state;
		}

		private static CmpCommand Command(uint id, string payload)
		{
			// The content is the id's four bytes in the machine's byte order followed by one byte
			// per payload character; Command(1, "root") gives 8 bytes. The header is left at its
			// default.
			byte[] content = BitConverter.GetBytes(id).Concat(payload.Select(c => (byte)c)).ToArray();
			return new CmpCommand { length = (uint)content.Length, contentP = content };
		}

		[Fact]
		public void Started_service_logs_and_accepts_a_session()
		{
			// The path is the system root plus a relative part, for example C:\ + RootPA
			// Logs/RootPA.log.
			string logFile = new DependencyInstallation().getSystemRoot() + "RootPA Logs/RootPA.log", log = File.ReadAllText(logFile);
			// A write time later than the test process's start shows that the log was written by
			// this run.
			Assert.True(File.GetLastWriteTime(logFile) > Process.GetCurrentProcess().StartTime);
			Assert.Contains("START", log);
			Assert.Contains("RootPA Assembly Version", log);
			Assert.Contains("EXECUTING", log);
			mcVersionInfo_t version;
			Assert.Equal(OK, Connect().getVersion(out version));
		}

		[Fact]
		public void Device_answers_version_id_and_container_queries()
		{
			RootPAServiceIfc client = Connect();
			mcVersionInfo_t version;
			Assert.Equal(OK, client.getVersion(out version));
			// productId is a fixed char array padded with NULs, which are trimmed before
			// comparing.
			Assert.Equal("TEE device stand-in", new string(version.productId).TrimEnd('\0'));
			Assert.Equal(1u, version.versionMcConfig);
			Assert.Equal(0x10000u, version.versionCmp);
			byte[] suid;
			Assert.Equal(OK, client.getDeviceId(out suid));
			Assert.Equal(16, suid.Length);
			Assert.Equal(0x5354u, BitConverter.ToUInt32(suid, 0));
			bool registered;
			Assert.Equal(OK, client.isSPContainerRegistered(7, out registered));
			Assert.False(registered);
			Assert.Equal(SPContainerState.DOES_NOT_EXIST, StateOf(client, 7));
		}

		[Fact]
		public void Lock_is_held_by_one_session_at_a_time()
		{
			RootPAServiceIfc first = Connect(), second = Connect();
			Assert.Equal(OK, first.acquireLock());
			// While the first session holds the lock, the second can neither take it nor release
			// it.
			Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, second.acquireLock());
			Assert.Equal(CommandResult.ROOTPA_ERROR_LOCK, second.releaseLock());
			Assert.Equal(OK, first.releaseLock());
			Assert.Equal(OK, second.acquireLock());
			Assert.Equal(OK, second.releaseLock());
		}

		[Fact]
		public void Cmp_commands_are_answered_in_order_from_their_content()
		{
			CmpCommand[] responses;
			Assert.Equal(OK, Connect().executeCmpCommands(new[] { Command(1, "root"), Command(2, "sp") }, out responses));
			Assert.Equal(2, responses.Length);
			Assert.Equal(0x80000001u, responses[0].hdr.id);
			// The expected response content is the request id with its top bit set, then four zero
			// bytes, then the payload; Command(1, "root") is answered with 0x80000001, 0, 0, 0, 0,
			// r, o, o, t.
			Assert.Equal(Command(0x80000001, "\0\0\0\0root").contentP, responses[0].contentP);
			Assert.Equal(Command(0x80000002, "\0\0\0\0sp").contentP, responses[1].contentP);
		}

		[Fact]
		public void Provisioning_creates_the_containers_and_hands_on_each_trustlet()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "1"), "trustlet of spid 1, uuid first");
			File.WriteAllText(Path.Combine(folder, "2"), "trustlet of spid 2, uuid first");
			Process serviceEnabler = Process.Start("python3", "-m http.server 9124 --bind 127.0.0.1 --directory " + folder);
			try
			{
				// Retries a TCP connect for up to 10 seconds, so provisioning starts only once the
				// server listens.
				Assert.True(SpinWait.SpinUntil(() => { try { new TcpClient("127.0.0.1", 9124).Close(); return true; } catch (SocketException) { return false; } }, 10000));
				Callback callback = new Callback();
				RootPAServiceIfc client = Connect(callback);
				bool registered;
				Assert.Equal(OK, client.isRootContainerRegistered(out registered));
				Assert.False(registered);
				Assert.Equal(OK, client.SetSEaddress("http://localhost:9124/"));
				foreach (uint spid in new uint[] { 1, 2 })
				{
					Assert.Equal(OK, client.doProvisioning(spid));
					callback.WaitForExit();
					Assert.Equal(new List<ProvisioningState> { ProvisioningState.CONNECTING_SERVICE_ENABLER, ProvisioningState.AUTHENTICATING_SOC,
						ProvisioningState.CREATING_ROOT_CONTAINER, ProvisioningState.AUTHENTICATING_ROOT, ProvisioningState.CREATING_SP_CONTAINER,
						ProvisioningState.FINISHED_PROVISIONING, ProvisioningState.PROVISIONING_STATE_THREAD_EXITING }, callback.States);
					// Single requires exactly one trustlet for the run, byte for byte the file
					// served for that spid.
					Assert.Equal(File.ReadAllBytes(Path.Combine(folder, spid.ToString())), callback.Trustlets.Single());
					// Clearing the lists lets the next spid's run be checked from empty.
					callback.States.Clear();
					callback.Trustlets.Clear();
				}
				Assert.Equal(OK, client.isRootContainerRegistered(out registered));
				Assert.True(registered);
				Assert.Equal(SPContainerState.REGISTERED, StateOf(client, 1));
				Assert.Equal(SPContainerState.REGISTERED, StateOf(client, 2));
				SpContainerStructure cs;
				Assert.Equal(OK, client.getSPContainerStructure(2, out cs));
				Assert.Equal(1, cs.nbrOfTlts);
				// The 16 uuid bytes equal the first 16 characters of the served file, "trustlet of
				// spid".
				Assert.Equal("trustlet of spid", new string(cs.tltContainers[0].uuid.value.Select(b => (char)b).ToArray()));
				Assert.Equal((int)TrustletContainerState.REGISTERED, cs.tltContainers[0].state);
			}
			finally
			{
				// Killed in finally, so the HTTP server stops even when an assertion fails.
				serviceEnabler.Kill();
			}
		}

		[Fact]
		public void Provisioning_without_a_Service_Enabler_reports_the_error_and_the_service_stays_up()
		{
			Callback callback = new Callback();
			RootPAServiceIfc client = Connect(callback);
			Assert.Equal(OK, client.SetSEaddress("http://localhost:1/"));
			// With no Service Enabler answering, doProvisioning returns the network error
			// directly, yet the callback still receives ERROR_STATE and the exiting state.
			Assert.Equal(CommandResult.ROOTPA_ERROR_NETWORK, client.doProvisioning(3));
			callback.WaitForExit();
			Assert.Equal(new List<ProvisioningState> { ProvisioningState.CONNECTING_SERVICE_ENABLER, ProvisioningState.ERROR_STATE,
				ProvisioningState.PROVISIONING_STATE_THREAD_EXITING }, callback.States);
			// Errors[1] pairs with ERROR_STATE, the second recorded state.
			Assert.Equal((int)CommandResult.ROOTPA_ERROR_NETWORK, callback.Errors[1]);
			// A fresh connection shows that the service still answers and that no container exists
			// for spid 3.
			Assert.Equal(SPContainerState.DOES_NOT_EXIST, StateOf(Connect(), 3));
		}
	}
}
