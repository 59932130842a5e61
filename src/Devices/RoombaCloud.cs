using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

//
// The cloud login that names the robots on an account and supplies the MQTT password each one accepts.
//

namespace SOLNOTEC.Devices
{
	/// <summary>
	/// Access to the cloud that identifies the robots on an account and supplies the password each accepts for an MQTT
	/// connection.
	/// </summary>
	public class RoombaCloud : IDisposable
	{
		private SOLNOTEC.Support.SOLNOTECHttp http;

		// JSON-RPC endpoint named by the last login
		private string jsonrpcAddress = string.Empty;

		/// <summary>
		/// Console logger
		/// </summary>
		public System.Action<string> onConsole;
		/// <summary>
		/// Exception logger
		/// </summary>
		public System.Action<string, Exception> onException;
		/// <summary>
		/// Cloud endpoint, for testing -- empty for the real thing
		/// </summary>
		public string cloudAddress { get; set; } = string.Empty;
		/// <summary>
		/// The failure reason, if the last call failed
		/// </summary>
		public string lastError { get; private set; } = string.Empty;

		/// <summary>
		/// Whether the cloud gave a definite refusal, as opposed to a reply that could not be had
		/// </summary>
		public bool wasRefused { get; private set; }

		/// <summary>
		/// Wait on a login/authentication
		/// </summary>
		/// <param name="email">The account email</param>
		/// <param name="password">The account password</param>
		/// <returns>null if no reply was had at all, otherwise whether the login was accepted</returns>
		public bool? checkLogin(string email, string password)
		{
			onConsole?.Invoke("check: " + email);

			// Refused maps to false. Any other failure maps to null, meaning no verdict, so a
			// network fault is not reported as a bad password.
			return authenticate(email, password) == null ? wasRefused ? false : (bool?)null : true;
		}

		/// <summary>
		/// Read the robots on an account -- robot id, MQTT password and name each
		/// </summary>
		/// <param name="email">The account email</param>
		/// <param name="password">The account password</param>
		/// <returns>The robots, or null if the login could not be had</returns>
		public List<RoombaRobotInfo> readRobots(string email, string password)
		{
			onConsole?.Invoke("read robots: " + email);

			Tuple<string, string, string> login = authenticate(email, password);
			if (login == null) return null;

			// The cloud's JSON-RPC reply, naming every robot on the account under its blid -- each holding the MQTT password the
			// robot accepts and the name it has been given
			JObject robots = post(jsonrpcAddress.TrimEnd('/') + "/v1", new JObject
			{
				{ "jsonrpc", "2.0" },
				{ "method", "sync" },
				{ "params", new JObject { { "uid", login.Item1 }, { "access", login.Item2 }, { "refresh", login.Item3 } } }
			})?["robots"] as JObject;

			if (robots == null)
			{
				if (lastError.Length == 0) lastError = "no robot credentials were returned by the cloud";
				return null;
			}

			List<RoombaRobotInfo> found = new List<RoombaRobotInfo>();
			foreach (JProperty robot in robots.Properties())
				if (robot.Value is JObject credentials)
					found.Add(new RoombaRobotInfo()
					{
						blid = robot.Name,
						password = RoombaDiscovery.str(credentials["password"]),
						name = RoombaDiscovery.str(credentials["name"]),
						sku = RoombaDiscovery.str(credentials["sku"]),
						firmware = RoombaDiscovery.str(credentials["software"])
					});

			onConsole?.Invoke($" - {found.Count} robot(s) found");
			return found;
		}

		/// <summary>
		/// Reply the authorisation on a login -- the user id and tokens a robot will accept
		/// </summary>
		private Tuple<string, string, string> authenticate(string email, string password)
		{
			onConsole?.Invoke("authenticate: " + email);

			// Reset on each call, so wasRefused and lastError always describe this attempt alone.
			lastError = string.Empty;
			wasRefused = false;

			// The discovery document names the login host, the client id and the JSON-RPC endpoint
			string address = cloudAddress.TrimEnd('/');
			JObject meta = getJson(address.Length > 0 ? address + "/discovery" : "https://cloud.example/discovery");

			string client = RoombaDiscovery.str(meta?["params"]?["clientId"]);
			string loginHost = RoombaDiscovery.str(meta?["params"]?["loginHost"]);

			JToken endpoint = null;
			// Only the first adapter listed is used for the JSON-RPC endpoint.
			if (meta?["adapters"] is JObject adapters)
				foreach (JProperty adapter in adapters.Properties())
				{
					endpoint = adapter.Value;
					break;
				}
			// With a cloudAddress set, every request (discovery, login and JSON-RPC) goes to that
			// one host, and the discovered URL is ignored.
			jsonrpcAddress = address.Length > 0 ? address : RoombaDiscovery.str(endpoint?["url"]);

			if (client.Length == 0 || loginHost.Length == 0 || jsonrpcAddress.Length == 0)
			{
				if (lastError.Length == 0) lastError = "the cloud's discovery endpoint named nothing to log in against";
				return null;
			}

			// The login is posted as a form
			string loginAddress = address.Length > 0 ? address + "/login" : "https://" + loginHost + "/login";
			JObject login = post(loginAddress, new string[] {
				"client_id", client,
				"policy_approved", "true",
				"username", email ?? string.Empty,
				"password", password ?? string.Empty,
				"grant_type", "login",
				"remember", "true" });

			if (login == null) return null;

			// A reply without statusCode counts as -1, a failure, so only an explicit 0 is taken
			// as success.
			int status = ((int?)login["statusCode"]).GetValueOrDefault(-1);
			if (status != 0)
			{
				int code = ((int?)login["errorCode"]).GetValueOrDefault();
				// Only these error codes count as a refusal. Other error codes leave wasRefused
				// false, so the saved robot password is still tried.
				wasRefused = code == 400 || code == 401 || code == 403;
				lastError = $"{RoombaDiscovery.str(login["errorDetails"] ?? login["errorMessage"])} - status {status}";
				return null;
			}

			string refresh = RoombaDiscovery.str(login["refresh_token"]);
			string uid = RoombaDiscovery.str(login["uid"]);
			string access = RoombaDiscovery.str(login["access_token"]);

			// An empty access token is tolerated; only the uid and refresh token are required.
			if (refresh.Length == 0 || uid.Length == 0)
			{
				lastError = "the cloud returned a reply with missing fields -- verify the cloud address, leave it blank to default";
				return null;
			}

			return Tuple.Create(uid, access, refresh);
		}

		/// <summary>
		/// The cloud carrier, created on first use and kept for as long as the cloud link is open
		/// </summary>
		private SOLNOTEC.Support.SOLNOTECHttp getCarrier()
		{
			if (http == null)
			{
				// Created once and reused for every request. Dispose clears it, so a later call
				// builds a new one.
				http = new SOLNOTEC.Support.SOLNOTECHttp(false, true);
				http.onConsole = onConsole;
				http.onException = onException;
				http.Link("HTTP/1.1", 15, SOLNOTEC.Support.HttpContent.TYPE_JSON);
			}

			return http;
		}

		/// <summary>
		/// Query a robot cloud address
		/// </summary>
		/// <param name="address">Address to query</param>
		/// <returns>The response object</returns>
		private JObject getJson(string address)
		{
			onConsole?.Invoke("get: " + address);

			try
			{
				SOLNOTEC.Support.SOLNOTECHttp carrier = getCarrier();
				string text = carrier.getString(address, 1);

				// Only a successful reply with a body is parsed. Failures leave lastError set for
				// the caller and return null.
				if (!carrier.Answered) lastError = "no reply from the iRobot cloud - " + carrier.NoAnswerReason;
				else if (!carrier.Succeeded) lastError = $"cloud responded with error {carrier.Status}";

				return carrier.Succeeded && !string.IsNullOrEmpty(text) ? JObject.Parse(text) : null;
			}
			catch (Exception e)
			{
				onException?.Invoke("Exception on carrier retrieve", e);
				return null;
			}
		}

		/// <summary>
		/// Post a form to a cloud address
		/// </summary>
		/// <param name="address">The address to post to</param>
		/// <param name="payload">Form fields, as name and value pairs</param>
		/// <returns>The response object</returns>
		private JObject post(string address, string[] payload)
		{
			onConsole?.Invoke("post: " + address);

			try
			{
				SOLNOTEC.Support.SOLNOTECHttp carrier = getCarrier();
				string text = carrier.postString(address, SOLNOTEC.Support.SOLNOTECHttp.form(payload), null, SOLNOTEC.Support.HttpContent.TYPE_FORM);

				if (!carrier.Answered) lastError = "no answer from the iRobot cloud was had - " + carrier.NoAnswerReason;

				// Unlike the JSON post, a non-success status here still parses the body, so
				// authenticate can read statusCode and errorCode from a rejected login.
				return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
			}
			catch (Exception e)
			{
				onException?.Invoke("Exception on carrier post", e);
				return null;
			}
		}

		/// <summary>
		/// Post a JSON object to a cloud address
		/// </summary>
		/// <param name="address">The address to post to</param>
		/// <param name="content">The object to post</param>
		/// <returns>The response object</returns>
		private JObject post(string address, JObject content)
		{
			onConsole?.Invoke("post: " + address);

			try
			{
				SOLNOTEC.Support.SOLNOTECHttp carrier = getCarrier();
				string text = carrier.postString(address, content.ToString(Formatting.None),
					null, SOLNOTEC.Support.HttpContent.TYPE_JSON);

				if (!carrier.Answered) lastError = "no answer from the iRobot cloud was had - " + carrier.NoAnswerReason;
				else if (!carrier.Succeeded)
				{
					lastError = $"cloud responded with error {carrier.Status}";
					// Only a failed JSON-RPC call sets wasRefused here. A reply that was had but
					// not accepted counts as a refusal only when the carrier reports it as
					// Refused.
					wasRefused = carrier.Outcome == SOLNOTEC.Support.HttpOutcome.Refused;
					return null;
				}

				return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
			}
			catch (Exception e)
			{
				onException?.Invoke("Failed to parse reply message", e);
				return null;
			}
		}

		/// <summary>
		/// Destructor
		/// </summary>
		public void Dispose()
		{
			onConsole?.Invoke("disposing");

			http?.Dispose();
			// Cleared so a later call on the same object builds a new carrier rather than using
			// the disposed one.
			http = null;
		}
	}
}
