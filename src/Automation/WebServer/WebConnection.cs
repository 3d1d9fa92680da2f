/*
 * Wraps one HttpListener request and its response for a handler. The constructor gathers
 * query-string fields and then, for POST requests, url-encoded body fields into one table keyed by
 * lowercased names. The handler reads fields and sets Output, ImageOutput or Redirect, and
 * DoOutput or Close sends the reply. Close sends the reply only if DoOutput has not completed,
 * then drops both objects, so nothing that reads the request or response works afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Collections.Specialized;
using Automation_Internals;
using ExecutorWindows;

namespace Automation.WebServer
{
    public class WebConnection
    {
        private HttpListenerRequest _req;
        private HttpListenerResponse _res;
        /// <summary>
        /// Keys are lowercased on the way in; body values overwrite query values of the same name
        /// because the body is read second.
        /// </summary>
        private Dictionary<string, string> _fields;
        private string _post;
        private string _output;
        private string _redirect;
        private System.Drawing.Image _image;
        private bool doneOutput = false;

        public WebConnection(HttpListenerRequest Req, HttpListenerResponse Res)
        {
            _req = Req;
            _res = Res;
            _output = String.Empty;
            _fields = new Dictionary<string, string>();
            // The query string goes in first, so a POST body field with the same lowercased name
            // replaces it.
            InterpretPostData(_req.QueryString);

            if (IsPOST)
            {
                // PostData holds the raw body only for POST requests; for other methods it stays
                // null.
                _post = InBuilt.StreamToString(_req.InputStream);
                InterpretPostData(_post);
            }
        }

        /// <summary>
        /// Keeps the first value when two keys differ only in case, because the second Add throws
        /// and the catch skips it. A null key throws on ToLower and is skipped the same way.
        /// </summary>
        private void InterpretPostData(NameValueCollection data)
        {
            foreach (string s in data.AllKeys)
            {
                try
                {
                    _fields.Add(s.ToLower(), data[s]);
                }
                catch
                {

                }                
            }
        }

        /// <summary>
        /// Parses a body such as "a=1&amp;b=2" into the table and replaces existing values, so
        /// "Name=x&amp;name=y" leaves "name" set to "y". Items without '=' are ignored.
        /// </summary>
        private void InterpretPostData(string data)
        {
            var c = data.IndexOf('<');
            if (c >= 0 && c <= 2) //Check for xml tag in the first 3 chars to guarantee it isn't actually form data. No form field name starts with "<"
                return;
            // The first '=' must come after the first character; a body whose first '=' is at
            // index 0 is not parsed at all.
            if (data.IndexOf('=') > 0)
            {
                var fs = data.Split('&');
                foreach (string s in fs)
                {
                    var p = s.IndexOf('=');
                    if (p > -1)
                    {
                        var key = PostToString(s.Substring(0, p)).ToLower();
                        var val = PostToString(s.Substring(p+1));
                        if (_fields.ContainsKey(key))
                            _fields[key] = val;
                        else
                            _fields.Add(key, val);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes only three escapes: "%20" and "+" become a space and "%3F" becomes "?". Any
        /// other percent sequence keeps its text, so "a%26b" stays "a%26b".
        /// </summary>
        private string PostToString(string val)
        {
            return val.Replace("%20", " ").Replace("+", " ").Replace("%3F", "?");
        }

        public Uri URI
        {
            get
            {
                return _req.Url;
            }
        }

        public string URL
        {
            get
            {
                return _req.Url.ToString();
            }
            // Sets the response's Location header only, without changing the status code; the
            // Redirect property is the path DoOutput uses.
            set
            {
                _res.RedirectLocation = value;
            }
        }

        /// <summary>
        /// Callers must know the request carries a Referer header: without one UrlReferrer is null
        /// and this throws.
        /// </summary>
        public string ReferrerURL
        {
            get
            {
                return _req.UrlReferrer.ToString();
            }
        }

        public string RawURL
        {
            get
            {
                return _req.RawUrl;
            }
        }

        public bool IsPOST
        {
            get
            {
                return _req.HttpMethod == "POST";
            }
        }

        public bool IsGET
        {
            get
            {
                return _req.HttpMethod == "GET";
            }
        }

        public string PostData
        {
            get
            {
                return _post;
            }
        }

        public string Output
        {
            get
            {
                return _output;
            }
            set
            {
                _output = value;
            }
        }

        public string Redirect
        {
            get
            {
                return _redirect;
            }
            set
            {
                _redirect = value;   
            }
        }

        public System.Drawing.Image ImageOutput
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
            }
        }

        /// <summary>
        /// Lookups lowercase the name, so "Name" and "NAME" find the same field.
        /// </summary>
        public bool FieldExists(string field)
        {
            return (_fields.ContainsKey(field.ToLower()));
        }

        /// <summary>
        /// Returns an empty string both for a missing field and for an empty value; FieldExists
        /// tells the two apart.
        /// </summary>
        public string GetField(string field)
        {
            if (FieldExists(field))
                return _fields[field.ToLower()];
            else
                return String.Empty;
        }

        /// <summary>
        /// Sends exactly one kind of reply: a non-empty Redirect wins, then ImageOutput as PNG, and
        /// otherwise Output encoded as UTF-8. doneOutput is set only when no exception leaves the
        /// method.
        /// </summary>
        public void DoOutput()
        {
            // The reply is closed even when the client has gone while it was written.
            try
            {
                if (_redirect != null && _redirect.Length > 0)
                {
                    _res.Redirect(_redirect);
                }
                else if (_image != null)
                {
                    // Only the image path sets a content type.
                    _res.ContentType = "image/png";
                    var stream = _res.OutputStream;
                    _image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    stream.Close();
                }
                else
                {
                    var stream = _res.OutputStream;
                    var buf = Encoding.UTF8.GetBytes(_output);
                    stream.Write(buf, 0, buf.Length);
                    stream.Close();
                }
            }
            finally
            {
                _res.Close();
            }
            doneOutput = true;
        }

        /// <summary>
        /// Sends the reply first if DoOutput has not completed; after the references are cleared,
        /// the URL, field-source and output members that use them no longer work.
        /// </summary>
        public void Close()
        {
            if (!doneOutput)
                DoOutput();
            _req = null;
            _res = null;
        }
    }
}
