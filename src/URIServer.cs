using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using System.Text.RegularExpressions;

[System.Serializable]
public class URIMapping {
	public string url_match;
	public string method;
	public Action<HttpListenerRequest, HttpListenerResponse> handler;
	
	public URIMapping(string url_match, string method, Action<HttpListenerRequest, HttpListenerResponse> handler) {
	  this.url_match = url_match;
	  this.method = method;
	  this.handler = handler;
	}
	
	public URIMapping(string url_match, Action<HttpListenerRequest, HttpListenerResponse> handler) {
	  this.url_match = url_match;
	  this.method = "GET";
	  this.handler = handler;
	}
}
	

[System.Serializable]
public class URIServer : MonoBehaviour {

  public string Prefix = "http://localhost:8888/";
  private HttpListener Listener;
  private Thread ServerThread;
  
  private List<URIMapping> handlers = new List<URIMapping>();
  
  //This mutex guards the handlers list because we can't enumerate over it if new mappings are getting
  //added at the same time.
  public static Mutex handlerMutex = new Mutex();
  
  public static URIServer Instance;


  public virtual void handleURIAction(HttpListenerRequest request, HttpListenerResponse response) {
    Debug.Log("handleURIAction: url="+request.RawUrl);
    
    // send a simple response so that the client request finishes silently
    WriteTextResponse(response, "Ok");
    Fentetec.ReceiveURIRequest(request.RawUrl);
  }
	  
	public virtual void Awake() {
  	Instance = this;
	}
	
  
	public virtual void Start() {
		// The pattern must match the whole raw URL, so "/moods/x/play" and "/moods/x/play/" both
		// match but a query string does not.
		handlers.Add(new URIMapping("^/(elements|moods)/(.*?)/(play|stop)(/?)$", handleURIAction));
		handlers.Add(new URIMapping("^/stop-all/$", handleURIAction));
		
	  try {
	    Listener = new HttpListener();
	    Listener.Prefixes.Add(Prefix);
	    Debug.Log("Starting URI server...");
	    Listener.Start();
	    ServerThread = new Thread(Listen);
	    ServerThread.Start();         
	  } catch (System.Net.Sockets.SocketException e) {
	  	Debug.LogException(e, this);
	  }
	}
	
	
	public virtual void OnDisable() {
	  Debug.Log("Stopping server...");
	  // The thread is aborted before the listener stops, so GetContext is not left waiting on a
	  // stopped listener.
	  if (ServerThread != null && ServerThread.IsAlive) {
	    ServerThread.Abort();
	  }
	  if (Listener != null) {
	  	try {
		    Listener.Stop();
		  } catch (System.Net.Sockets.SocketException) {
		  }
	  }
	}
	
	
	// write a simple text response back to the browser
	public virtual void WriteTextResponse(HttpListenerResponse response, string text, int status_code) {
		Debug.Log("WriteTextResponse: returning '"+text+"' with status code "+status_code);
    byte[] data = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status_code;
    response.ContentLength64 = data.Length;
    Stream output = response.OutputStream;
    output.Write(data,0,data.Length);
    // Closing the output stream finishes the response; without it the client keeps waiting.
    output.Close();
	}
	
	public virtual void WriteTextResponse(HttpListenerResponse response, string text) {
		this.WriteTextResponse(response, text, 200);
	}
	
	public virtual void DefaultHandler(HttpListenerRequest request, HttpListenerResponse response) {
		this.WriteTextResponse(response, "404 - Not found", 404);
	}
	
	/// <summary>
	/// Runs on its own thread, blocking in GetContext until a request arrives; it only ends when
	/// the thread is aborted. A request whose handling fails, such as one whose client is gone
	/// before the response is written, is logged and the next request is served.
	/// </summary>
	public virtual void Listen() {
	  while (true) {
	    HttpListenerContext Context = Listener.GetContext();
	    try {
	    HttpListenerRequest Request = Context.Request;
	    Debug.Log("Got a request: url="+Request.RawUrl+", method="+Request.HttpMethod);
	    
	    HttpListenerResponse Response = Context.Response;
	    bool foundHandler = false;
	    
	    // If the lock is not taken within one second, no handler runs and the request gets the
	    // default 404 instead of waiting.
	    if (handlerMutex.WaitOne(1000)) {
		    try {
		    foreach (URIMapping mapping in handlers) {
		    	Debug.Log("Checking url against regex '"+ mapping.url_match+"'");
		    	if (Regex.Match(Request.RawUrl, mapping.url_match).Success) {
		    		Debug.Log("Found a match!");
		    		// The handler runs on the listener thread while the lock is held, so a slow
		    		// handler delays every later request and blocks new mappings.
		    		mapping.handler(Request, Response);
		    		foundHandler = true;
		    		// Only the first matching mapping handles a request, so mappings added earlier
		    		// take precedence.
		    		break;
		    	}
		    }
		    } finally {
		    //release the lock
		    handlerMutex.ReleaseMutex();
		    }
		  }
		  
		  //if none of our regexes matched, send a default 404 response.
		  if (!foundHandler) {
	    	this.DefaultHandler(Request, Response);
	    }
	    } catch (Exception e) {
	      Debug.Log("URIServer: request failed: " + e.Message);
	    }
	  }
	}
}
