using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

//
// A control layer for robot vacuums: a cloud login names each robot and its password, the local network is swept for the
// robots, and each one is then driven over a link of its own.
//

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Link to robot vacuums, driven locally once the cloud login has named each robot and its password.
	/// </summary>
	public class SOLNOTECRoomba : SOLNOTEC.BaseClass.SOLNOTECBaseActions
	{
		// State
		private readonly object mutex = new object();
		/// <summary>
		/// Guards links, robots, Devices, unannounced and announceTimers. mutex only serialises whole
		/// Link calls, so timer callbacks and link reports take this lock alone and never wait on a
		/// Link in progress.
		/// </summary>
		private readonly object devicesMutex = new object();

		// Cloud link
		private readonly RoombaCloud cloud = new RoombaCloud();
		// Links, keyed by blid -- each wraps one robot's MQTT conversation
		private readonly Dictionary<string, RoombaLink> links = new Dictionary<string, RoombaLink>();
		// Robots known so far, keyed by blid, enriched by the cloud and the network sweep
		private readonly Dictionary<string, RoombaRobotInfo> robots = new Dictionary<string, RoombaRobotInfo>();
		// Robots created but not yet announced
		private readonly HashSet<string> unannounced = new HashSet<string>();
		// Robot addresses known in advance
		private List<string> addresses = new List<string>();
		// Robots still to be added once they have reported their state
		private readonly Dictionary<string, SOLNOTEC.Support.SOLNOTECTimer> announceTimers = new Dictionary<string, SOLNOTEC.Support.SOLNOTECTimer>();

		/// <summary>
		/// Volatile because it is read outside any lock as a quick exit. Paths that create devices,
		/// links or timers read it again under devicesMutex, where Dispose sets it.
		/// </summary>
		private volatile bool disposing;
		private SOLNOTEC.Support.SOLNOTECTimer discoveryTimer;
		private SOLNOTEC.Support.SOLNOTECTimer pruneTimer;

		/// <summary>
		/// Callback invoked with the robot details to keep for the next run
		/// </summary>
		public System.Action<string> onToken;
		/// <summary>
		/// Callback invoked when the robot reports an alert
		/// </summary>
		public System.Action<RoombaVacuum, string> onAlert;

		/// <summary>
		/// Devices found so far, keyed by device id
		/// </summary>
		public Dictionary<string, RoombaVacuum> Devices { get; private set; } = new Dictionary<string, RoombaVacuum>();

		/// <summary>
		/// Whether the cloud refused the login
		/// </summary>
		public bool wasRefused { get; private set; }

		/// <summary>
		/// Robots for which no password could be had
		/// </summary>
		public List<string> needsPassword { get; private set; } = new List<string>();

		/// <summary>
		/// MQTT port new links are opened on
		/// </summary>
		public int robotPort { get; set; } = RoombaDiscovery.cMqttPort;

		/// <summary>
		/// Cloud endpoint, for testing -- empty for the real thing
		/// </summary>
		public string cloudAddress
		{
			get { return cloud.cloudAddress; }
			// Null is stored as empty, so authenticate can trim it and test its length without a
			// null check.
			set { cloud.cloudAddress = value ?? string.Empty; }
		}

		/// <summary>
		/// Set the console logger instance to use -- applied recursively to any links and devices
		/// </summary>
		public new void setConsole(System.Action<string> console)
		{
			onConsole = console;
			onConsole?.Invoke("set console");

			cloud.onConsole = console;

			lock (devicesMutex)
			{
				foreach (RoombaLink link in links.Values)
					link.setConsole(console);

				foreach (RoombaVacuum device in Devices.Values)
					device.onConsole = console;
			}
		}

		/// <summary>
		/// Check the cloud login -- a blocking call
		/// </summary>
		/// <param name="email">The account email</param>
		/// <param name="password">The account password</param>
		/// <returns>null if no reply was had at all, otherwise whether the login was accepted</returns>
		public bool? checkLogin(string email, string password)
		{
			onConsole?.Invoke("check login: " + email);

			// A separate cloud object, so a check never overwrites the lastError, wasRefused or
			// carrier of the one Link uses.
			RoombaCloud check = new RoombaCloud() { onConsole = onConsole, onException = onException, cloudAddress = cloudAddress };
			using (check)
				return check.checkLogin(email, password);
		}

		/// <summary>
		/// Open a link to the robots on the local network -- blocking, so it is called from the control layer's worker thread.
		/// Leaves the link open, with a timer in hand to keep watch on each robot.
		/// </summary>
		/// <param name="email">The account email</param>
		/// <param name="password">The account password</param>
		/// <param name="addresses">Any robot addresses known in advance</param>
		/// <param name="saved">Credentials kept from an earlier run, supplied instead of being read again</param>
		/// <returns>True on success</returns>
		public bool Link(string email, string password,
						 IEnumerable<string> addresses, string saved = "")
		{
			onConsole?.Invoke("open for: " + email);

			lock (mutex)
			{
				if (disposing)
					return false;

				try
				{
					onBegin?.Invoke();

					wasRefused = false;

					// Blank or malformed addresses are dropped here so every later caller can assume a sound address
					this.addresses = (addresses ?? new string[0]).Select(address => (address ?? string.Empty).Trim())
						.Where(address => address.Length > 0 && System.Uri.TryCreate(address.Contains(":") ? address : "tcp://" + address, System.UriKind.Absolute, out _)).Distinct().ToList();

					cloud.onConsole = onConsole;
					cloud.onException = onException;

					// Credentials left from an earlier run are put back first
					loadCredentials(saved);

					email = (email ?? string.Empty).Trim();
					if (email.Length > 0 && !string.IsNullOrEmpty(password))
					{
						List<RoombaRobotInfo> found = cloud.readRobots(email, password);
						if (found == null && cloud.wasRefused)
						{
							// Only a refused login proves the credentials are bad -- any other failure says nothing, so the
							// password left saved is kept rather than forgotten
							wasRefused = true;
							onInvalidLogin?.Invoke();
							onError?.Invoke(cloud.lastError);
						}

						// A refused login also reaches this branch, so both the refusal and this
						// message are raised. The robots already loaded from saved text stay in
						// place either way.
						if (found == null)
							onError?.Invoke("unable to read the robots from the cloud: " + cloud.lastError + " the saved password will be tried");
						else lock (devicesMutex)
							foreach (RoombaRobotInfo robot in found)
								mergeRobot(robot, true);
					}

					// The local network is swept for the robots
					discoverRobots();
					// Any missing password is asked of the robot itself
					resolvePasswords();

					// Saved before the disposing check, so passwords the network gave up are
					// handed on even when the link is closing.
					saveCredentials();

					if (disposing)
						return false;

					isLinked = true;
					isOnline = true;

					// A link is opened to every robot known before the timers are started
					foreach (RoombaRobotInfo robot in robotsCopy())
						openLink(robot);

					lock (devicesMutex)
					{
						if (disposing)
							return false;

						// Announcements wait for each robot's reported state, which only arrives once its link is answered, so a
						// robot is announced the moment it reports -- this is the fallback that does it once, if it never does
						discoveryTimer?.Dispose();
						// Started only once every link has been opened, so the fallback counts
						// from the point where every robot has had its chance to report.
						discoveryTimer = new SOLNOTEC.Support.SOLNOTECTimer(onDiscoveryTimer, 30.0, false, false);
						// Periodic sweep of the network, catching robots whose details have changed
						pruneTimer?.Dispose();
						pruneTimer = new SOLNOTEC.Support.SOLNOTECTimer(onPruneTimer, 600.0, true, false);
					}

					return !wasRefused;
				}
				catch (Exception e)
				{
					onException?.Invoke("failure in link begin open", e);
					return false;
				}
			}
		}

		/// <summary>
		/// Put back any robots a previous run worked out, so that one that has moved or needed its password rebuilt is not
		/// asked for again
		/// </summary>
		private void loadCredentials(string text)
		{
			onConsole?.Invoke("re-open robot discovery");

			if (string.IsNullOrEmpty(text)) return;

			try
			{
				List<RoombaRobotInfo> saved = JsonConvert.DeserializeObject<List<RoombaRobotInfo>>(text);
				if (saved == null) return;

				lock (devicesMutex)
					foreach (RoombaRobotInfo robot in saved)
						mergeRobot(robot, false);
			}
			catch (Exception e)
			{
				onException?.Invoke("unable to read robot discovery", e);
			}
		}

		/// <summary>
		/// Fold a robot's details into what is already known: a password is taken only when there is one, and replaces a
		/// known one only when replace is set, as for the cloud's reading
		/// </summary>
		private void mergeRobot(RoombaRobotInfo robot, bool replace)
		{
			if (robot == null || string.IsNullOrEmpty(robot.blid)) return;

			if (!robots.TryGetValue(robot.blid, out RoombaRobotInfo existing))
			{
				robots[robot.blid] = robot;
				return;
			}

			// Empty values never overwrite known ones. A saved or swept password fills only a gap,
			// and only the cloud's reading may replace one already known.
			if (robot.password.Length > 0 && (replace || existing.password.Length == 0)) existing.password = robot.password;
			if (robot.name.Length > 0) existing.name = robot.name;
			if (robot.sku.Length > 0) existing.sku = robot.sku;
			if (robot.ip.Length > 0) existing.ip = robot.ip;
			if (robot.mac.Length > 0) existing.mac = robot.mac;
			if (robot.firmware.Length > 0) existing.firmware = robot.firmware;
		}

		/// <summary>
		/// Sweep the subnet for robots
		/// </summary>
		private void discoverRobots()
		{
			onConsole?.Invoke("discover robots");

			List<RoombaRobotInfo> found = RoombaDiscovery.find(addresses, 4, onConsole, onException);

			lock (devicesMutex)
				foreach (RoombaRobotInfo robot in found)
					mergeRobot(robot, false);

			onConsole?.Invoke($" - {found.Count} robot(s) answered");
		}

		/// <summary>
		/// Ask any robot still without a password for it; one that refuses, or gives none, is reported by name
		/// </summary>
		private void resolvePasswords()
		{
			onConsole?.Invoke("resolve robot passwords");

			List<string> refused = new List<string>();
			// Iterates a snapshot but sets the password on the shared object, so that write still
			// takes the lock.
			foreach (RoombaRobotInfo robot in robotsCopy().Where(robot => robot.ip.Length > 0 && robot.password.Length == 0))
			{
				// This local wasRefused is the robot's own answer and leaves the cloud login's
				// wasRefused property unchanged.
				string password = RoombaDiscovery.getPassword(robot.ip, out bool wasRefused, onConsole, onException);
				if (wasRefused) onError?.Invoke("the cloud did not name " + robotName(robot) + " and it refused the password side-channel at " + robot.ip + " -- try again with the account it is registered to");
				else if (string.IsNullOrEmpty(password)) refused.Add(robotName(robot));
				else
				{
					lock (devicesMutex)
						robot.password = password;

					onConsole?.Invoke($" - {robotName(robot)} self-provisioned");
				}
			}

			// Replaced on every run, so a robot that has since given its password drops off the
			// list.
			needsPassword = refused;
			if (refused.Count > 0) onError?.Invoke("no password could be had for " + string.Join(", ", refused) + " -- re-open with the account the robot was set up with");

			// These robots have a blid from the cloud or saved text, but the sweep gave them no
			// address, so openLink skips them.
			foreach (RoombaRobotInfo robot in robotsCopy().Where(robot => robot.ip.Length == 0))
				onError?.Invoke("the cloud names " + robotName(robot) + " but it cannot be found on the network");
		}

		/// <summary>
		/// Hand over what is known about the robots so that it can be put back on the next run
		/// </summary>
		private void saveCredentials()
		{
			onConsole?.Invoke("save robot discovery");

			try
			{
				string text;
				lock (devicesMutex)
					text = JsonConvert.SerializeObject(robots.Values.ToList());

				onToken?.Invoke(text);
			}
			catch (Exception e)
			{
				onException?.Invoke("unable to save robot discovery", e);
			}
		}

		/// <summary>
		/// Open (or reuse) the link for a robot, creating its device if it is new
		/// </summary>
		private void openLink(RoombaRobotInfo robot)
		{
			onConsole?.Invoke($"open link for {robot}");

			// A robot with no password or no address gets no device and no link. It is reported by
			// resolvePasswords and may still be picked up by a later sweep.
			if (disposing || robot.password.Length == 0 || robot.ip.Length == 0) return;

			// A link that was refused, or opened with a password that no longer holds, is replaced rather than reused
			RoombaLink link;
			RoombaLink replaced = null;
			lock (devicesMutex)
			{
				if (disposing) return;

				if (!Devices.TryGetValue(robot.blid, out RoombaVacuum device))
				{
					device = new RoombaVacuum(robot);
					device.onConsole = onConsole;
					device.onException = onException;
					device.onAlert = (d, text) => onAlert?.Invoke(d, text);
					Devices[robot.blid] = device;

					// Marks the device as not yet announced. Only announce removes it, and isUnannounced
					// holds back update notifications until then.
					unannounced.Add(robot.blid);
				}
				else device.setInfo(robot);

				// Same password and no refusal: the existing link is reused and only pointed at
				// the current address below.
				if (links.TryGetValue(robot.blid, out link) && (link.wasRefused || link.password != robot.password))
				{
					replaced = link;
					links.Remove(robot.blid);
					link = null;
				}
				if (link == null)
				{
					link = new RoombaLink(robot.blid, robot.password);
					link.port = robotPort;
					link.onConsole = onConsole;
					link.onException = onException;
					link.onReady = device.setOnline;
					link.onRefused = reason => { };
					link.onReported = reported => onRobotState(device, reported);

					links[robot.blid] = link;
				}

				// Rebound on every call, so after a replacement the device's commands go to the
				// new link.
				device.sendCommand = link.command;
				device.sendSettings = link.settings;
			}

			// Disposed and opened outside the lock, so a link that blocks while closing or
			// connecting cannot stall reports or timers waiting on devicesMutex.
			replaced?.Dispose();

			link.Link(robot.ip);
		}

		/// <summary>
		/// A state report has arrived from a robot: fold it into the device, set the robot to be announced once its full state
		/// is to hand, and raise the update notification for a robot already announced
		/// </summary>
		private void onRobotState(RoombaVacuum device, Newtonsoft.Json.Linq.JObject reported)
		{
			bool updated = device.apply(reported);
			// One announce timer at most per pending robot. Later full-state reports find the
			// timer present and start no second one.
			if (device.hasFullState)
				lock (devicesMutex) if (!disposing && unannounced.Contains(device.blid) && !announceTimers.ContainsKey(device.blid))
						announceTimers[device.blid] = new SOLNOTEC.Support.SOLNOTECTimer(() => announce(device), 5.0, false, false);

			// Before the robot is announced, changes are only folded into the device, so the
			// control layer never gets an update for a device it has not been given.
			if (updated && !isUnannounced(device)) onUpdate?.Invoke(device);
		}

		/// <summary>
		/// True if a robot is still waiting to be announced
		/// </summary>
		private bool isUnannounced(RoombaVacuum device)
		{
			lock (devicesMutex) return unannounced.Contains(device.blid);
		}

		/// <summary>
		/// Announce a robot -- once only, whatever timer got there first
		/// </summary>
		private void announce(RoombaVacuum device)
		{
			lock (devicesMutex)
			{
				// The state arrives after the link is answered, so announcing is handed to a timer rather than done as it
				// arrives -- cancelled here once the robot has been announced
				if (announceTimers.TryGetValue(device.blid, out SOLNOTEC.Support.SOLNOTECTimer timer))
				{
					timer.Dispose();
					announceTimers.Remove(device.blid);
				}

				// Removing from unannounced is what makes announcing happen once: the report timer and
				// the fallback timer can both call this, but only the first gets true.
				if (disposing || !unannounced.Remove(device.blid)) return;
			}

			onConsole?.Invoke("announce robot: " + device.Name);
			onAdd?.Invoke(device);
		}

		/// <summary>
		/// Periodic task, sweeping the network again and reopening the link of any robot the sweep found changed
		/// </summary>
		private void onPruneTimer()
		{
			onConsole?.Invoke("prune robots");
			if (disposing) return;

			try
			{
				// Passwords and addresses are noted before the sweep, so a changed one can be spotted
				// afterwards. A robot first found by this sweep is not in the map, so no link is
				// opened for it here.
				Dictionary<string, (string password, string ip)> known = robotsCopy().ToDictionary(robot => robot.blid, robot => (robot.password, robot.ip));

				discoverRobots();

				List<RoombaRobotInfo> lost = robotsCopy().Where(robot => known.TryGetValue(robot.blid, out (string password, string ip) was) && (robot.password != was.password || robot.ip != was.ip)).ToList();
				// Nothing is saved or reopened unless a password or an address actually changed.
				if (lost.Count == 0) return;

				saveCredentials();

				foreach (RoombaRobotInfo robot in lost)
					openLink(robot);
			}
			catch (Exception e)
			{
				onException?.Invoke("onPruneTimer failure", e);
			}
		}

		/// <summary>
		/// A snapshot of the robots known, taken under their lock
		/// </summary>
		private List<RoombaRobotInfo> robotsCopy()
		{
			lock (devicesMutex)
				return robots.Values.ToList();
		}

		/// <summary>
		/// A snapshot of the devices, taken under their lock
		/// </summary>
		private List<RoombaVacuum> devicesCopy()
		{
			lock (devicesMutex)
				return Devices.Values.ToList();
		}

		/// <summary>
		/// How a robot is reported when it has no name of its own
		/// </summary>
		private static string robotName(RoombaRobotInfo robot)
		{
			return robot.name.Length > 0 ? robot.name : robot.blid;
		}

		/// <summary>
		/// Destructor
		/// </summary>
		public override void Dispose()
		{
			onConsole?.Invoke("disposing");

			List<RoombaLink> cached;
			lock (devicesMutex)
			{
				// Set under devicesMutex, so any openLink, announce or onRobotState that takes the
				// lock afterwards sees it and stops.
				disposing = true;

				discoveryTimer?.Dispose();
				pruneTimer?.Dispose();

				foreach (SOLNOTEC.Support.SOLNOTECTimer timer in announceTimers.Values) timer.Dispose();
				announceTimers.Clear();

				cached = links.Values.ToList();
				links.Clear();
			}

			// Links are disposed outside the lock, after being taken out of the map, so their
			// callbacks can still take devicesMutex without blocking here.
			foreach (RoombaLink link in cached)
				link.Dispose();

			cloud.Dispose();

			base.Dispose();
		}

		/// <summary>
		/// Fallback task, announcing any robot not yet announced
		/// </summary>
		private void onDiscoveryTimer()
		{
			foreach (RoombaVacuum device in devicesCopy())
				announce(device);
		}
	}
}
