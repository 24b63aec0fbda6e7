/*
 * Keeps one WebSocket link to the service, built from Fentetec's scheme, subdomain, domain and
 * port, and passes each non-empty text frame to Fentetec.ReceiveClientMessage. Start launches
 * RetryConnect. Once a client exists and has closed, it calls Connect after a delay that grows 1.5
 * times per attempt up to 6 seconds. The delay drops back to 0.5 once a connection is open. Update
 * turns the shared backoffStart, backoffCurrent and connectionError fields into a countdown text
 * in userError. Disconnect closes the socket, and RetryConnect handles that like any other drop
 * and reconnects.
 */
using System;
using System.IO;
using System.Collections;
using UnityEngine;
using WebSocketSharp;

/// <summary>
/// Single WebSocket connection to the service with exponential-backoff reconnects. Non-empty text
/// frames go to Fentetec.ReceiveClientMessage.
/// </summary>
[Serializable]
public class EditorClient : MonoBehaviour
{

    /// <summary>
    /// Set in Awake, so other code reaches the most recently awoken instance.
    /// </summary>
    public static EditorClient Instance;

    /// <summary>
    /// Delay in seconds for the next wait; it starts at 0.5, grows after each wait and goes back to
    /// 0.5 when a connection opens.
    /// </summary>
    float backoffCurrent;
    /// <summary>
    /// Time.fixedTime when the current wait began, or 0 while no wait is running; Update treats 0
    /// as no countdown to show.
    /// </summary>
    float backoffStart;
    float backoffFactor;
    float backoffMax;

    string connectionError;

    public string userError;

    WebSocket client;

    string URL;

    public EditorClient()
    {
        backoffCurrent = 0.5f;
        backoffFactor = 1.5f;
        backoffMax = 6f;
    }

    public virtual void Awake()
    {
        Instance = this;
    }

    // called second
    public virtual void Start()
    {
        StartCoroutine(RetryConnect());
    }

    // called third
    public virtual void Update()
    {
        // The countdown only shows during waits at the 6-second cap. From 0.5 the waits run 0.5,
        // 0.75, 1.125, 1.69, 2.53, 3.80, 5.70 and then 6, so the text appears from the eighth wait
        // on.
        if (backoffStart > 0f && backoffCurrent >= backoffMax)
        {
            float currentTime = Time.fixedTime;
            float elapsed = currentTime - backoffStart;
            // Whole seconds left, truncated: 2.3 s into a 6 s wait gives (int)3.7 = 3, and under 1
            // s left gives 0 and the "Retrying now" text.
            int r = (int)(backoffCurrent - elapsed);
            if (r >= 1)
            {
                userError = String.Format("{0}\nRetrying in {1} seconds", connectionError, r);
            }
            else
            {
                userError = String.Format("{0}\nRetrying now...", connectionError);
            }
        }
    }

    public virtual void OnDisable()
    {
        Disconnect();
    }

    public virtual void Connect()
    {
        // The previous socket is shut before a new one replaces it.
        client?.Close();
        string subdomain = Fentetec.SUBDOMAIN;
        // The URL is rebuilt on every attempt, so a changed Fentetec.SUBDOMAIN takes effect on the
        // next reconnect.
        URL = (Fentetec.SCHEME == "https" ? "wss" : "ws") + "://" + subdomain + Fentetec.DOMAIN + Fentetec.PORT_WS + "/ws-online-player/websocket";
        Debug.Log("EditorClient connecting: " + URL);
        client = new WebSocket(URL);
        client.OnOpen += (sender, e) =>
        {
            Debug.Log("EditorClient connected");
            Fentetec.SetPlayerStatus("Connected");
        };
        client.OnMessage += (sender, e) =>
        {
            if (e.IsText)
            {
                if (e.Data.Length > 0)
                {
                    Fentetec.ReceiveClientMessage(e.Data);
                }
            }
        };
        client.OnError += (sender, e) =>
        {
            Debug.Log("EditorClient error: " + e.Message);
        };
        client.OnClose += (sender, e) =>
        {
            connectionError = "Unable to connect (" + e.Code + ")";
            Debug.Log("EditorClient closed: " + e.Reason + " (" + e.Code + ")");
        };
        client.Connect();
    }

    public virtual IEnumerator RetryConnect()
    {
        while (true)
        {
            // IsClosed is false while client is null, so nothing happens here until a client
            // exists and has reached Closed.
            yield return new WaitUntil(IsClosed);
            // Retries with a longer delay for as long as each new attempt ends Closed; once the
            // client is not closed, the delay returns to 0.5.
            while (IsClosed())
            {
                Debug.Log("EditorClient waiting " + backoffCurrent + " seconds to reconnect");
                backoffStart = Time.fixedTime;
                yield return new WaitForSeconds(backoffCurrent);
                backoffStart = 0;
                connectionError = null;
                backoffCurrent = Math.Min(backoffCurrent * backoffFactor, backoffMax);
                Connect();
            }
            backoffCurrent = 0.5f;
        }
    }

    public virtual void Disconnect()
    {
        client?.Close();
    }

    public virtual void OnOpen(WebSocket sender, object e)
    {
        Debug.Log("EditorClient connected");
        Fentetec.SetPlayerStatus("Connected");
    }

    public virtual void OnMessage(WebSocket sender, MessageEventArgs e)
    {
        if (e.IsText)
        {
            if (e.Data.Length > 0)
            {
                Fentetec.ReceiveClientMessage(e.Data);
            }
        }
    }

    public virtual void OnError(WebSocket sender, System.IO.ErrorEventArgs e)
    {
        Debug.Log("EditorClient error: " + e.GetException().Message);
    }

    public virtual void OnClose(WebSocket sender, WebSocketSharp.CloseEventArgs e)
    {
        Debug.Log("EditorClient closed: " + e.Reason + " (" + e.Code + ")");
    }

    public virtual bool IsClosed()
    {
        return client != null && client.ReadyState == WebSocketState.Closed;
    }

    public virtual bool IsOpen()
    {
        return client != null && client.ReadyState == WebSocketState.Open;
    }

    public virtual void WriteDict(Hashtable dict)
    {
        Write(JSONUtils.HashtableToJSON(dict));
    }

    /// <summary>
    /// client is only assigned in Connect, so Write and WriteDict need Connect to have run first.
    /// </summary>
    public virtual void Write(string data)
    {
        client.Send(data);
    }
}
