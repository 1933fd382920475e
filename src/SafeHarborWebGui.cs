/*
 * Serves a loopback-only tuning page and routes its requests to three callbacks supplied by the
 * host. Start binds the listener and starts a background thread, which answers one request at a
 * time. The embedded page reads state for the chosen dock from /state, POSTs the whole form as
 * JSON to /apply after edits, and calls /save on demand. Each request carries the dock index in
 * the query parameter t, and that index is passed to every callback. Stop clears the running flag
 * and closes the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace SafeHarbor
{
    // A local, browser-based dock tuner. Starts a tiny HTTP listener on a
    // background thread; opening http://127.0.0.1:<port>/ shows a page with
    // fields grouped by purpose (model / berth / lamp / light nudges / pieces).
    // Editing a field posts all values to the apply callback; Save calls the
    // save callback.
    public class SafeHarborWebGui
    {
        private readonly int m_port;
        /// <summary>
        /// Gets the dock index from t and returns a JSON string that /state sends unchanged; when
        /// it is null the reply is "{}".
        /// </summary>
        private readonly Func<int, string> m_getState;
        /// <summary>
        /// Gets the dock index and the raw request body, which is the page's collect() object as
        /// JSON; nothing is parsed here.
        /// </summary>
        private readonly Action<int, string> m_onApply;
        private readonly Action<int> m_onSave;

        /// <summary>
        /// Null until Start and again after Stop; Loop checks for null on every pass.
        /// </summary>
        private HttpListener m_listener;
        private Thread m_thread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while Loop reads it on the
        /// listener thread.
        /// </summary>
        private volatile bool m_running;

        /// <summary>
        /// Only stores its arguments; nothing listens until Start is called.
        /// </summary>
        public SafeHarborWebGui(int port, Func<int, string> getState, Action<int, string> onApply, Action<int> onSave)
        {
            m_port = port;
            m_getState = getState;
            m_onApply = onApply;
            m_onSave = onSave;
        }

        public bool IsRunning => m_running;

        /// <summary>
        /// Any failure to bind or start is logged as a warning and leaves IsRunning false, so the
        /// game carries on without the page.
        /// </summary>
        public void Start()
        {
            try
            {
                m_listener = new HttpListener();
                m_listener.Prefixes.Add("http://127.0.0.1:" + m_port + "/");
                m_listener.Start();
                // Set before the thread starts so that Loop's first check of its while condition
                // passes.
                m_running = true;
                // A background thread does not keep the process alive when the game exits.
                m_thread = new Thread(Loop) { IsBackground = true };
                m_thread.Start();
                Jotunn.Logger.LogInfo("Safe Harbor: web tuner at http://127.0.0.1:" + m_port + "/");
            }
            catch (Exception ex)
            {
                m_running = false;
                Jotunn.Logger.LogWarning("Safe Harbor: could not start web tuner: " + ex.Message);
            }
        }

        /// <summary>
        /// The flag is cleared first, so when stopping the listener interrupts the blocked
        /// GetContext, Loop exits instead of waiting again.
        /// </summary>
        public void Stop()
        {
            m_running = false;
            try
            {
                if (m_listener != null)
                {
                    m_listener.Stop();
                    m_listener.Close();
                }
            }
            catch
            {
            }
            // Nulled even when Stop or Close throws, so a later Start creates a new listener.
            m_listener = null;
        }

        /// <summary>
        /// Requests are handled one after another on this thread, so a slow callback holds up the
        /// next request. Exceptions are swallowed so that one bad request does not end the loop.
        /// </summary>
        private void Loop()
        {
            while (m_running && m_listener != null && m_listener.IsListening)
            {
                try
                {
                    HttpListenerContext ctx = m_listener.GetContext();
                    // All three callbacks run here on the listener thread, not on Unity's main
                    // thread.
                    Handle(ctx);
                }
                catch
                {
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                int target = 0;
                // TryParse leaves 0 when t is missing or not an integer: "?t=1" gives 1, while
                // "?t=x" or no query gives 0.
                int.TryParse(ctx.Request.QueryString["t"], out target);

                // Routing matches the path exactly; the query string plays no part in choosing a
                // route.
                if (path == "/" || path == "/index.html")
                {
                    Write(ctx, "text/html", Page);
                    return;
                }
                if (path == "/state")
                {
                    Write(ctx, "application/json", m_getState != null ? m_getState(target) : "{}");
                    return;
                }
                if (path == "/apply")
                {
                    // The whole body is read before the callback runs, and "ok" is sent only after
                    // the callback returns.
                    string body = ReadBody(ctx);
                    if (m_onApply != null) m_onApply(target, body);
                    Write(ctx, "text/plain", "ok");
                    return;
                }
                if (path == "/save")
                {
                    if (m_onSave != null) m_onSave(target);
                    Write(ctx, "text/plain", "saved");
                    return;
                }
                // Any other path gets a 404 with an empty body.
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
            catch
            {
                try
                {
                    // Setting the status can itself throw if the response was already sent; the
                    // inner catch swallows that.
                    ctx.Response.StatusCode = 500;
                    ctx.Response.Close();
                }
                catch
                {
                }
            }
        }

        private static string ReadBody(HttpListenerContext ctx)
        {
            // Decodes with the encoding the request declares. The page's fetch sends the JSON as a
            // plain string body.
            using (StreamReader sr = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding))
            {
                return sr.ReadToEnd();
            }
        }

        private static void Write(HttpListenerContext ctx, string contentType, string body)
        {
            byte[] data = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentEncoding = Encoding.UTF8;
            // The length is the UTF-8 byte count, not the character count; "saved" is 5 bytes.
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            // Closing the output stream completes the response.
            ctx.Response.OutputStream.Close();
        }

        /// <summary>
        /// The verbatim string doubles its quotes ("" becomes "), and a shared navigation style and
        /// header block are spliced in. On load, the script fetches /state for the selected dock
        /// and fills every field. Range sliders show their value to two decimals in the span whose
        /// id is the input id plus 'v'. Each input event restarts a 120 ms timer, so a burst of
        /// edits sends a single POST holding all the values. num() turns empty or non-numeric
        /// fields into 0. Piece rows are matched back to state.Pieces by index, with each name
        /// copied unchanged. Apply and Save go to the dock index captured by the last load.
        /// </summary>
        private static readonly string Page = @"<!DOCTYPE html>
<html><head><meta charset='utf-8'><title>Safe Harbor Tuner</title>
<style>
body{background:#1b1f24;color:#ddd;font:13px/1.4 Consolas,monospace;margin:0}
header{position:sticky;top:0;background:#11151a;padding:10px 14px;border-bottom:1px solid #333;z-index:5}
h1{font-size:16px;margin:0 0 8px}
label{margin-right:10px}
input{width:64px;background:#0d1013;color:#eee;border:1px solid #3a3f45;padding:2px 4px}
button{background:#2b6cb0;color:#fff;border:0;padding:5px 12px;margin-right:8px;cursor:pointer}
table{border-collapse:collapse;width:100%}
th,td{border-bottom:1px solid #2a2f35;padding:2px 6px;text-align:left;white-space:nowrap}
tr:nth-child(even){background:#20252b}
.grp{margin-top:6px}
#rows{overflow:auto}
" + MelvoVia.Web.WebNav.Style + @"
</style></head><body>
" + MelvoVia.Web.WebNav.Html("safeharbor") + @"
<header>
<h1>Safe Harbor Tuner</h1>
<div class='grp'><b>Dock</b> <select id='target'><option value='0'>Large Dock</option><option value='1'>Skiff Dock</option></select></div>
<div class='grp'>
<b>Model</b>
<label>X<input id='gx' type='number' step='0.1'></label>
<label>Y<input id='gy' type='number' step='0.1'></label>
<label>Z<input id='gz' type='number' step='0.1'></label>
<label>Yaw<input id='gyaw' type='number' step='1'></label>
<label>Scale<input id='gs' type='number' step='0.05'></label>
</div>
<div class='grp'>
<b>Berth (meters)</b>
<label>X<input id='bx' type='number' step='0.1'></label>
<label>Y<input id='by' type='number' step='0.1'></label>
<label>Z<input id='bz' type='number' step='0.1'></label>
<label>Yaw<input id='byaw' type='number' step='1'></label>
<label>Level<input id='blevel' type='range' min='-45' max='45' step='0.5'><span id='blevelv'></span></label>
</div>
<div class='grp'>
<b>Lamp</b>
<label>X<input id='lx' type='number' step='0.1'></label>
<label>Y<input id='ly' type='number' step='0.1'></label>
<label>Z<input id='lz' type='number' step='0.1'></label>
<label>Scale<input id='ls' type='number' step='0.05'></label>
</div>
<div class='grp'>
<b>Light 1 nudge (m)</b>
<label>X<input id='nx' type='range' min='-1.5' max='1.5' step='0.05'><span id='nxv'></span></label>
<label>Y<input id='ny' type='range' min='-1.5' max='1.5' step='0.05'><span id='nyv'></span></label>
<label>Z<input id='nz' type='range' min='-1.5' max='1.5' step='0.05'><span id='nzv'></span></label>
</div>
<div class='grp'>
<b>Light 2 nudge (m)</b>
<label>X<input id='n2x' type='range' min='-1.5' max='1.5' step='0.05'><span id='n2xv'></span></label>
<label>Y<input id='n2y' type='range' min='-1.5' max='1.5' step='0.05'><span id='n2yv'></span></label>
<label>Z<input id='n2z' type='range' min='-1.5' max='1.5' step='0.05'><span id='n2zv'></span></label>
</div>
<div class='grp'>
<b>Light 3 nudge (m)</b>
<label>X<input id='n3x' type='range' min='-1.5' max='1.5' step='0.05'><span id='n3xv'></span></label>
<label>Y<input id='n3y' type='range' min='-1.5' max='1.5' step='0.05'><span id='n3yv'></span></label>
<label>Z<input id='n3z' type='range' min='-1.5' max='1.5' step='0.05'><span id='n3zv'></span></label>
</div>
<div class='grp'>
<b>Lamp 2</b>
<label>X<input id='l2x' type='number' step='0.1'></label>
<label>Y<input id='l2y' type='number' step='0.1'></label>
<label>Z<input id='l2z' type='number' step='0.1'></label>
</div>
<div class='grp'>
<button onclick='save()'>Save</button>
<button onclick='load()'>Reload</button>
<span id='status'></span>
</div>
</header>
<div id='rows'></div>
<script>
var state=null;
function num(id,v){var e=document.getElementById(id); if(v!==undefined){e.value=v; var s=document.getElementById(id+'v'); if(s)s.textContent=Number(v).toFixed(2);} return parseFloat(e.value)||0;}
var cur=0;
async function load(){
  cur=parseInt(document.getElementById('target').value)||0;
  state=await (await fetch('/state?t='+cur)).json();
  num('gx',state.GlobalX);num('gy',state.GlobalY);num('gz',state.GlobalZ);num('gyaw',state.GlobalYaw);num('gs',state.GlobalScale);
  num('bx',state.BerthX);num('by',state.BerthY);num('bz',state.BerthZ);num('byaw',state.BerthYaw);num('blevel',state.ShipLevel);
  num('lx',state.LampX);num('ly',state.LampY);num('lz',state.LampZ);num('ls',state.LampScale);
  num('nx',state.LightNudgeX);num('ny',state.LightNudgeY);num('nz',state.LightNudgeZ);
  num('n2x',state.Light2NudgeX);num('n2y',state.Light2NudgeY);num('n2z',state.Light2NudgeZ);
  num('n3x',state.Light3NudgeX);num('n3y',state.Light3NudgeY);num('n3z',state.Light3NudgeZ);
  num('l2x',state.Lamp2X);num('l2y',state.Lamp2Y);num('l2z',state.Lamp2Z);
  buildRows(state.Pieces||[]);
}
function buildRows(pieces){
  var h='<table><thead><tr><th>#</th><th>Piece</th><th>X</th><th>Y</th><th>Z</th><th>Yaw</th><th>Scale</th></tr></thead><tbody>';
  for(var i=0;i<pieces.length;i++){var p=pieces[i];
    h+=""<tr><td>""+i+""</td><td>""+p.Name+""</td>""
      +""<td><input type='number' step='0.1' id='px""+i+""' value='""+p.X+""'></td>""
      +""<td><input type='number' step='0.1' id='py""+i+""' value='""+p.Y+""'></td>""
      +""<td><input type='number' step='0.1' id='pz""+i+""' value='""+p.Z+""'></td>""
      +""<td><input type='number' step='1' id='pyaw""+i+""' value='""+p.Yaw+""'></td>""
      +""<td><input type='number' step='0.05' id='ps""+i+""' value='""+p.Scale+""'></td></tr>"";}
  h+='</tbody></table>';
  document.getElementById('rows').innerHTML=h;
}
function collect(){
  var o={GlobalX:num('gx'),GlobalY:num('gy'),GlobalZ:num('gz'),GlobalYaw:num('gyaw'),GlobalScale:num('gs'),
    BerthX:num('bx'),BerthY:num('by'),BerthZ:num('bz'),BerthYaw:num('byaw'),ShipLevel:num('blevel'),
    LampX:num('lx'),LampY:num('ly'),LampZ:num('lz'),LampScale:num('ls'),
    LightNudgeX:num('nx'),LightNudgeY:num('ny'),LightNudgeZ:num('nz'),
    Light2NudgeX:num('n2x'),Light2NudgeY:num('n2y'),Light2NudgeZ:num('n2z'),
    Light3NudgeX:num('n3x'),Light3NudgeY:num('n3y'),Light3NudgeZ:num('n3z'),
    Lamp2X:num('l2x'),Lamp2Y:num('l2y'),Lamp2Z:num('l2z'),
    Pieces:[]};
  var src=state.Pieces||[];
  for(var i=0;i<src.length;i++){
    o.Pieces.push({Name:src[i].Name,X:num('px'+i),Y:num('py'+i),Z:num('pz'+i),Yaw:num('pyaw'+i),Scale:num('ps'+i)});
  }
  return o;
}
var t=null;
function push(){clearTimeout(t);t=setTimeout(function(){
  fetch('/apply?t='+cur,{method:'POST',body:JSON.stringify(collect())}).then(function(){
    document.getElementById('status').textContent='applied';});},120);}
function save(){fetch('/save?t='+cur,{method:'POST'}).then(function(){document.getElementById('status').textContent='saved';});}
document.addEventListener('input',function(ev){var s=document.getElementById(ev.target.id+'v'); if(s)s.textContent=Number(ev.target.value).toFixed(2); push();});
document.getElementById('target').addEventListener('change',load);
load();
</script>
</body></html>";
    }
}
