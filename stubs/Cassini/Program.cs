// Stand-in for the in-house Cassini web host: the small ASP.NET host that Cassini.Server starts in a
// process of its own. It serves one folder as an ASP.NET application at a virtual path on a loopback
// port, and the mapped folders as plain files below it.
//   MONO_PATH=<directory of Cassini.exe> mono Cassini.exe <port> <virtual path> <folder> [<version>] [<name>=<folder> ...]
// The directory of Cassini.exe must be on MONO_PATH (Cassini.Server sets it), so that the
// application's domain can load the host type. A host that Cassini.Server started ends when the
// process that started it ends.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Cassini
{
	public static class Program
	{
		/// <summary>Set by Cassini.Server to its process id for the hosts it starts.</summary>
		public const string ParentVariable = "CASSINI_PARENT_PID";

		[DllImport("libc")]
		private static extern int getppid();

		[DllImport("libc")]
		internal static extern void _exit(int status);

		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: mono Cassini.exe <port> <virtual path> <folder> [<version>] [<name>=<folder> ...]");
				return 2;
			}

			string parent = Environment.GetEnvironmentVariable(ParentVariable);
			if (!string.IsNullOrEmpty(parent))
				new Thread(delegate() { WaitForParent(int.Parse(parent)); }) { IsBackground = true }.Start();

			int port = int.Parse(args[0]);
			string vpath = "/" + args[1].Trim('/');
			string folder = Path.GetFullPath(args[2]);
			var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int i = 3; i < args.Length; i++)
			{
				int eq = args[i].IndexOf('=');
				if (eq > 0)
					mapped[(vpath.TrimEnd('/') + "/" + args[i].Substring(0, eq).Trim('/') + "/")] = args[i].Substring(eq + 1);
			}

			var host = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), vpath, folder);

			var listener = new HttpListener();
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
			listener.Prefixes.Add(string.Format("http://localhost:{0}/", port));
			listener.Start();
			Console.WriteLine("Cassini: {0} -> {1} on http://127.0.0.1:{2}{3}", folder, vpath, port, vpath);

			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(delegate { Serve(host, context, mapped); });
			}
		}

		/// <summary>Ends this host once its parent has ended (it is then given another parent).</summary>
		private static void WaitForParent(int parent)
		{
			while (getppid() == parent)
				Thread.Sleep(500);
			_exit(4);
		}

		private static void Serve(AppHost host, HttpListenerContext context, Dictionary<string, string> mapped)
		{
			try
			{
				string path = context.Request.Url.AbsolutePath;
				foreach (KeyValuePair<string, string> map in mapped)
				{
					if (path.StartsWith(map.Key, StringComparison.OrdinalIgnoreCase))
					{
						ServeFile(context, Path.Combine(map.Value, Uri.UnescapeDataString(path.Substring(map.Key.Length)).Replace('/', Path.DirectorySeparatorChar)));
						return;
					}
				}

				var request = new RequestData
				{
					Verb = context.Request.HttpMethod,
					RawUrl = context.Request.RawUrl,
					Headers = new NameValueCollection(context.Request.Headers),
					LocalAddress = context.Request.LocalEndPoint.Address.ToString(),
					LocalPort = context.Request.LocalEndPoint.Port,
					RemoteAddress = context.Request.RemoteEndPoint.Address.ToString(),
				};
				using (var body = new MemoryStream())
				{
					context.Request.InputStream.CopyTo(body);
					request.Body = body.ToArray();
				}

				ResponseData response;
				try
				{
					response = host.Process(request);
				}
				catch (AppDomainUnloadedException)
				{
					// The application was unloaded (its files changed): end, so that Cassini.Server
					// starts the host again, if its folder is still there, and tells its owner. At once:
					// under Mono, Environment.Exit can wait for ever on the unload of the application's domain.
					_exit(3);
					return;
				}

				context.Response.StatusCode = response.Status;
				context.Response.StatusDescription = response.StatusDescription ?? "";
				for (int i = 0; i < response.Headers.Count; i++)
				{
					string name = response.Headers.GetKey(i);
					string value = response.Headers.Get(i);
					if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
						continue;
					if (string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
						context.Response.ContentType = value;
					else
						context.Response.AddHeader(name, value);
				}
				context.Response.ContentLength64 = response.Body.Length;
				context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
				context.Response.Close();
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex);
				try
				{
					context.Response.StatusCode = 500;
					context.Response.Close();
				}
				catch
				{
				}
			}
		}

		private static void ServeFile(HttpListenerContext context, string file)
		{
			if (context.Request.HttpMethod != "GET" || !File.Exists(file))
			{
				context.Response.StatusCode = 404;
				context.Response.Close();
				return;
			}
			byte[] bytes = File.ReadAllBytes(file);
			context.Response.ContentType = "application/octet-stream";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}
	}

	[Serializable]
	public class RequestData
	{
		public string Verb;
		public string RawUrl;
		public NameValueCollection Headers;
		public byte[] Body;
		public string LocalAddress;
		public int LocalPort;
		public string RemoteAddress;
	}

	[Serializable]
	public class ResponseData
	{
		public int Status = 200;
		public string StatusDescription;
		public NameValueCollection Headers = new NameValueCollection();
		public MemoryStream BodyStream = new MemoryStream();
		public byte[] Body;
	}

	/// <summary>Lives in the application's domain and runs each request through ASP.NET.</summary>
	public class AppHost : MarshalByRefObject
	{
		public AppHost()
		{
			// Once its application starts to unload (its files changed), the host ends at once:
			// under Mono a request then in ASP.NET can wait for ever, and so can Environment.Exit.
			AppDomain.CurrentDomain.DomainUnload += delegate { Program._exit(3); };
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}

		public ResponseData Process(RequestData request)
		{
			var response = new ResponseData();
			var worker = new WorkerRequest(request, response);
			HttpRuntime.ProcessRequest(worker);
			worker.Done.WaitOne();
			response.Body = response.BodyStream.ToArray();
			response.BodyStream = null;
			return response;
		}
	}

	internal class WorkerRequest : SimpleWorkerRequest
	{
		private readonly RequestData _request;
		private readonly ResponseData _response;
		private readonly string _filePath;
		private readonly string _pathInfo;
		private readonly string _query;
		public readonly ManualResetEvent Done = new ManualResetEvent(false);

		public WorkerRequest(RequestData request, ResponseData response)
			: base("", "", null)
		{
			_request = request;
			_response = response;
			string url = request.RawUrl;
			int q = url.IndexOf('?');
			string path = q < 0 ? url : url.Substring(0, q);
			_query = q < 0 ? "" : url.Substring(q + 1);
			// "/x/Service.asmx/Method": the file is the .asmx, the rest is path info.
			int ext = path.IndexOf(".asmx/", StringComparison.OrdinalIgnoreCase);
			_filePath = ext < 0 ? path : path.Substring(0, ext + 5);
			_pathInfo = ext < 0 ? "" : path.Substring(ext + 5);
		}

		public override string GetUriPath() { return _filePath + _pathInfo; }
		public override string GetFilePath() { return _filePath; }
		public override string GetPathInfo() { return _pathInfo; }
		public override string GetQueryString() { return _query; }
		public override string GetRawUrl() { return _request.RawUrl; }
		public override string GetHttpVerbName() { return _request.Verb; }
		public override string GetHttpVersion() { return "HTTP/1.1"; }
		public override string GetLocalAddress() { return _request.LocalAddress; }
		public override int GetLocalPort() { return _request.LocalPort; }
		public override string GetRemoteAddress() { return _request.RemoteAddress; }
		public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
		public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
		public override string GetFilePathTranslated() { return MapPath(_filePath); }

		public override string MapPath(string virtualPath)
		{
			string appPath = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
			string rel = virtualPath.StartsWith(appPath, StringComparison.OrdinalIgnoreCase) ? virtualPath.Substring(appPath.Length) : virtualPath;
			return Path.Combine(HttpRuntime.AppDomainAppPath, rel.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}

		public override string GetKnownRequestHeader(int index) { return _request.Headers[GetKnownRequestHeaderName(index)]; }
		public override string GetUnknownRequestHeader(string name) { return _request.Headers[name]; }

		public override string[][] GetUnknownRequestHeaders()
		{
			var list = new List<string[]>();
			foreach (string name in _request.Headers.AllKeys)
				if (GetKnownRequestHeaderIndex(name) < 0)
					list.Add(new[] { name, _request.Headers[name] });
			return list.ToArray();
		}

		public override byte[] GetPreloadedEntityBody() { return _request.Body; }
		public override int GetPreloadedEntityBodyLength() { return _request.Body.Length; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

		public override void SendStatus(int statusCode, string statusDescription)
		{
			_response.Status = statusCode;
			_response.StatusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value) { _response.Headers.Add(GetKnownResponseHeaderName(index), value); }
		public override void SendUnknownResponseHeader(string name, string value) { _response.Headers.Add(name, value); }
		public override void SendResponseFromMemory(byte[] data, int length) { _response.BodyStream.Write(data, 0, length); }

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream f = File.OpenRead(filename))
			{
				f.Seek(offset, SeekOrigin.Begin);
				var buffer = new byte[length < 0 ? f.Length - offset : length];
				int read = f.Read(buffer, 0, buffer.Length);
				_response.BodyStream.Write(buffer, 0, read);
			}
		}

		public override void FlushResponse(bool finalFlush) { }
		public override void EndOfRequest() { Done.Set(); }
	}
}
