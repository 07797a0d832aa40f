/*
 * Serves one HttpListener request from files under a document root. ReadRequest maps the URL to a
 * file path, picking the first index file that exists for a directory, keeps a GET query string,
 * and buffers POST, HEAD and PUT bodies. SendResponse then deletes or writes files for DELETE and
 * PUT, runs scripts and executables as child processes through IsExec, SetRunCGI, SetEnvlist and
 * RunExec, sends other existing files as they are, or falls back to error.html or a 404. Callers
 * set req and res, call ReadRequest, then SendResponse, which closes res; scriptexe carries the
 * chosen interpreter between these steps.
 */
using System;
using System.Text;
using System.IO;
using System.Net;
using System.Collections;
using System.Diagnostics;

namespace testwebsv
{
	public class RequestGroup
	{
        /// <summary>
        /// Directory prefix that URL paths are appended to; also published as DOCUMENT_ROOT with
        /// backslashes turned into slashes.
        /// </summary>
        public string docroot;
        public string curdir;
        /// <summary>
        /// Must be assigned before ReadRequest; nearly every method reads it.
        /// </summary>
        public HttpListenerRequest req;
        /// <summary>
        /// Filesystem path resolved by ReadRequest and used by SendResponse, RunExec and
        /// SetEnvlist.
        /// </summary>
        public string path;
        /// <summary>
        /// Text after the first '?' of the raw URL, filled only for GET requests; stays empty
        /// otherwise.
        /// </summary>
        public string querystring = String.Empty;
        public string body = String.Empty;
        public HttpListenerResponse res;

		/// <summary>
		/// Raw request body bytes; piped to a script's stdin for POST and HEAD, and written to disk
		/// for PUT. It stays null for other methods.
		/// </summary>
		private byte[] bodybuff;
		/// <summary>
		/// Published to scripts as SERVER_PORT.
		/// </summary>
		public string myport = "80";
        /// <summary>
        /// Interpreter command prefix such as "perl" or "java -classpath"; empty means RunExec
        /// starts the file itself. IsExec or SetRunCGI set it and RunExec reads it.
        /// </summary>
        public string scriptexe=String.Empty;
        /// <summary>
        /// Static, so all instances share it and SendResponse answers one request at a time across
        /// the process.
        /// </summary>
        private static Object lockobj = new Object();
		
        /// <summary>
        /// Only the document root is stored here; req and res must be assigned afterwards.
        /// </summary>
        public RequestGroup(string docstr)
		{
            docroot=docstr;
		}
        public void ReadRequest()
        {
			int len=0;
            //パラメータを切り出す
            string[] pstr = req.RawUrl.Split('?');
			
			// AbsolutePath excludes the query, e.g. docroot "C:/www" and URL "/dir?x" give
			// "C:/www/dir".
			path=docroot + req.Url.AbsolutePath;
			
			// A trailing slash is added to directories so the index lookup below applies; the
			// Substring is safe because AbsolutePath always starts with "/".
			if(Directory.Exists(path)==true && path.Substring(path.Length-1,1)!="/")
			{
				path+="/";
			}
            // Collapses doubled slashes from joining a docroot ending in "/" with the path; it is
            // a single pass, so "///" becomes "//".
            path = path.Replace("//", "/");
				
			// Index names are tried in this order and the first existing one wins; if none exists
			// the path keeps its trailing slash, has no extension, and SendResponse falls into the
			// not-found branch.
			if(path.Substring(path.Length-1,1)=="/")
			{
				if(File.Exists(path+"index.html")==true)
					path+="index.html";
				else if(File.Exists(path+"index.htm")==true)
					path+="index.htm";
				else if(File.Exists(path+"index.cgi")==true)
					path+="index.cgi";
				else if(File.Exists(path+"index.pl")==true)
					path+="index.pl";
                else if (File.Exists(path + "index.php") == true)
                    path += "index.php";
                else if (File.Exists(path + "index.rb") == true)
                    path += "index.rb";
                else if (File.Exists(path + "index.py") == true)
                    path += "index.py";
                else if (File.Exists(path + "index.exe") == true)
                    path += "index.exe";
			}
			
			// Only GET copies the query, so QUERY_STRING is empty for a POST even when its URL
			// carries one.
			if(req.HttpMethod.ToLower()=="get" && pstr.Length>=2)
			{
                querystring=pstr[1];
			}

			//Byteレベルでボディを読み込む
			if(req.HttpMethod.ToLower()=="post" || req.HttpMethod.ToLower()=="head" || req.HttpMethod.ToLower()=="put")
			{
				// Reads in 1024-byte chunks until Read returns zero, trimming each chunk to the
				// bytes actually read.
				ArrayList bb=new ArrayList();
				int totalsize=0;
				while(true)
				{
					byte[] buf=new byte[1024];
					int size=req.InputStream.Read(buf,0,1024);
					if(size<=0)
						break;
					totalsize+=size;
					Array.Resize(ref buf,size);
					bb.Add(buf);
				}
				// Joins the chunks into one array; reads of 1024 and 300 bytes give a 1324-byte
				// bodybuff.
				bodybuff=new byte[totalsize];
				len=0;
				for(int i=0;len<totalsize && i<bb.Count;i++)
				{
					byte[] temp=(byte[])bb[i];
					for(int j=0;len<totalsize && j<temp.Length;len++,j++)
					{
						bodybuff[len]=temp[j];
					}
				}

                // Text copy for convenience; bodybuff keeps the exact bytes so binary uploads
                // survive.
                body = Encoding.UTF8.GetString(bodybuff, 0, totalsize);
			}
		}
        /// <summary>
        /// Each branch compares against a distinct string, so at most one matches. .bat, .exe and
        /// .cgi return true without touching scriptexe, which then stays empty and RunExec starts
        /// the file directly; for .cgi SendResponse overwrites scriptexe through SetRunCGI right
        /// after.
        /// </summary>
        public bool IsExec(string ext)
        {
            bool ret = false;
            // Lower-casing makes ".PL" and ".pl" equivalent.
            string LowerEXT = ext.ToLower();
            if (LowerEXT == ".pl")
            {
                scriptexe = "perl";
                ret=true;
            }

            if (LowerEXT == ".php")
            {
                scriptexe = "php";
                ret = true;
            }

            if (LowerEXT == ".rb")
            {
                scriptexe = "ruby";
                ret = true;
            }
            if (LowerEXT == ".py")
            {
                scriptexe = "python";
                ret = true;
            }
            if (LowerEXT == ".class")
            {
                // Both Java kinds share this prefix; RunExec appends the class path and class name
                // it derives from the file.
                scriptexe = "java -classpath";
                ret = true;
            }
            if (LowerEXT == ".jar")
            {
                scriptexe = "java -classpath";
                ret = true;
            }
            if (LowerEXT == ".vbs")
            {
                scriptexe = "CScript //Nologo";
                ret = true;
            }
            if (LowerEXT == ".bat")
            {
                ret = true;
            }
            if (LowerEXT == ".exe")
            {
                ret = true;
            }
            if (LowerEXT == ".cgi")
            {
                ret = true;
            }
            return ret;
        }
        /// <summary>
        /// Reads the first line as Shift_JIS, trims it and drops its first two characters, so
        /// "#!/usr/bin/perl -w" leaves scriptexe "/usr/bin/perl -w". Returns the extension of a
        /// recognized interpreter or an empty string. An empty file or a first line under two
        /// characters throws, and SendResponse's catch turns that into a 501.
        /// </summary>
        public string SetRunCGI(string path)
        {
            StreamReader sr = new StreamReader(path, Encoding.GetEncoding("Shift_JIS"));
            string rnLine = sr.ReadLine();
            rnLine = rnLine.Trim();
            scriptexe = rnLine.Substring(2);

            scriptexe = scriptexe.Trim();
            
            sr.Close();

            // GetFileName strips the directory, so "/usr/bin/perl -w" gives "perl -w" and exe1
            // becomes "perl"; "/usr/bin/env ruby" gives exe1 "env".
            string rcgi = Path.GetFileName(scriptexe);
            
            string[] exe = rcgi.Split(' ');
            string exe1 = exe[0];
            exe1 = exe1.ToLower();
            // Splits the full command, so for env lines perlexe[0] is the env path and the
            // following entries are the interpreter and its arguments.
            string[] perlexe = scriptexe.Split(' ');
            if (exe1 == "env")
            {
                 
                if (perlexe.Length >= 2)
                {
                    
                    // Rebuilds scriptexe without env: "/usr/bin/env perl -w" becomes "perl -w".
                    for (int j = 1; j < perlexe.Length; j++)
                    {
                        if (j == 1)
                        {
                            scriptexe = perlexe[j];
                        }
                        else
                        {
                            scriptexe = scriptexe + " " + perlexe[j];
                        }
                    }
                    // Matching is exact, so an interpreter named "python3" falls through to the
                    // empty return.
                    if (perlexe[1].ToLower() == "perl")
                    {
                        return ".pl";
                    }
                    if (perlexe[1].ToLower() == "php")
                    {
                        return ".php";
                    }
                    if (perlexe[1].ToLower() == "ruby")
                    {
                        return ".rb";
                    }
                    if (perlexe[1].ToLower() == "python")
                    {
                        return ".py";
                    }
                }
            }
            else
            {
                
                if (exe1 == "perl")
                {
                    return ".pl";
                }
                if (exe1 == "php")
                {
                    return ".php";
                }
                if (exe1 == "ruby")
                {
                    return ".rb";
                }
                if (exe1 == "python")
                {
                    return ".py";
                }

            }

            // Reached for unrecognized interpreters; scriptexe still holds the shebang command and
            // RunExec runs it.
            return String.Empty;
        }
        /// <summary>
        /// Starts the program, feeds it the body, reads all of stdout, splits a leading CGI header
        /// block off into res headers and returns the remaining bytes.
        /// </summary>
        public byte[] RunExec(string path,string dirname)
        {
				ProcessStartInfo startInfo=new ProcessStartInfo();
				// The first word is the program; a second word becomes the leading argument.
				string[] exeparts = scriptexe.Split(' ');
				string exefile = String.Empty;
				
				if (scriptexe == String.Empty)
					exefile = path;
				else
					exefile = exeparts[0];

                // Any program path containing "/usr" is cut to its file name so the process is
                // found through PATH, e.g. "/usr/bin/perl" becomes "perl".
                if (exefile.ToLower().IndexOf("/usr") >= 0)
                {
                    // UNIX/LINUXは/User/bin/perlのような扱いで扱うことにする
                    exefile = Path.GetFileName(exefile);
                }

				startInfo.FileName=exefile;
				// カレントフォルダ
				startInfo.WorkingDirectory=dirname;
				// Stdin is redirected only for POST and HEAD; PUT never reaches here because
				// SendResponse handles it first.
				if(req.HttpMethod.ToLower()=="post" || req.HttpMethod.ToLower()=="head")
					startInfo.RedirectStandardInput=true;
				else
					startInfo.RedirectStandardInput=false;
            
				startInfo.RedirectStandardOutput=true;
				startInfo.RedirectStandardError=false;
            
				startInfo.UseShellExecute=false;
				startInfo.CreateNoWindow=true;

				if(scriptexe==String.Empty){
					//直接起動
					startInfo.Arguments = String.Empty;
				}
				else{
					//スクリプト実行
					string argpath=path.Replace("\"", String.Empty);
					string exeargs=String.Empty;
					// One word: the only argument is the quoted script, e.g. perl "C:/www/a.pl".
					if(exeparts.Length==1)
					{
						exeargs="\""+argpath+"\"";
					}
					// Two words: the second word comes first, e.g. "CScript //Nologo" gives
					// //Nologo "path". With three or more words exeargs stays empty.
					if(exeparts.Length==2)
					{
						exeargs=exeparts[1];
						if(exeparts[0]=="java")
						{
							string dirstr=Path.GetDirectoryName(argpath);
							string fstr=Path.GetFileName(argpath);
							// The jar test needs exactly one dot: "app.jar" gives -classpath
							// "…/app.jar" "app", while "Main.class" gives -classpath "dir" "Main".
							string[] fparts=fstr.Split('.');
							if(fparts.Length==2 && fparts[1]=="jar")
							{
								exeargs+=" \"" + argpath + "\" \""+fparts[0]+"\"";
							}
							else
							{
								exeargs+=" \"" + dirstr + "\" \""+fparts[0]+"\"";
							}
						}
						else
							exeargs+=" \"" + argpath + "\"";
					}

					startInfo.Arguments = exeargs;
				}


                // Swaps in php-cgi when a ';'-separated PATH entry contains php-cgi.exe; otherwise
                // "php" is started as it is.
                if (startInfo.FileName == "php")
                {
                    string pvalue = Environment.GetEnvironmentVariable("PATH");
                    string[] pvalues = pvalue.Split(';');
                    for (int kk = 0; pvalues != null && kk < pvalues.Length; kk++)
                    {
                        string fstr = pvalues[kk].Trim() + "\\" + "php-cgi.exe";
                        fstr = fstr.Replace("//", "/");
                        if (File.Exists(fstr) == true)
                        {
                            startInfo.FileName = "php-cgi";
                            break;
                        }
                    }
                }

                Process p = Process.Start(startInfo);

				// inputストリーム
				if(req.HttpMethod.ToLower()=="post" || req.HttpMethod.ToLower()=="head")
				{
					// Writing the whole body and then closing stdin lets the script see end of
					// input before its output is read.
					p.StandardInput.BaseStream.Write(bodybuff,0,bodybuff.Length);
					p.StandardInput.BaseStream.Close();
				}

				byte[] buffall=null;
				byte[] buff=null;
				int totalsize=0;
                ArrayList bb = new ArrayList();
               
                int readbyte;
                int ii;
                
                /*ここからがストリームの出力を読み込んでいる箇所*/
                totalsize = 0;
                buff = new byte[1024];
                // The first read happens outside the loop; if it returns zero the chunk is resized
                // to empty and the loop is skipped, giving empty output.
                readbyte = p.StandardOutput.BaseStream.Read(buff, 0, buff.Length);
                Array.Resize(ref buff, readbyte);
                totalsize = readbyte;
                bb.Add(buff);

                while (readbyte > 0)
                {
                    buff = new byte[1024];
                    readbyte = p.StandardOutput.BaseStream.Read(buff, 0, buff.Length);
                    if (readbyte > 0)
                    {
                        totalsize += readbyte;
                        Array.Resize(ref buff, readbyte);
                        bb.Add(buff);
                    }
                }
               
                p.StandardOutput.BaseStream.Close();
                // Waiting only after stdout is drained means the child never blocks on a full
                // output pipe.
                p.WaitForExit();
                
                buffall = new byte[totalsize];
                int ii2 = 0;
                int headerend = 0;
                // Copies the chunks into buffall and records the first blank line, LF LF or CR LF
                // CR LF; "Content-Type: text/html\r\n\r\n<p>" sets headerend to 27. Once set it is
                // not changed.
                for (ii = 0; ii < bb.Count; ii++)
                {
                    buff = (byte[])bb[ii];
                    for (int p2 = 0; ii2 < totalsize && p2 < buff.Length; ii2++, p2++)
                    {
                        buffall[ii2] = buff[p2];

                        if (headerend == 0)
                        {
                            if (ii2 >= 1 && buffall[ii2 - 1] == 0x0a && buffall[ii2] == 0x0a)
                            {
                                headerend = ii2 + 1;
                            }
                            if (ii2 >= 3 && buffall[ii2 - 3] == 0x0d && buffall[ii2 - 2] == 0x0a && buffall[ii2 - 1] == 0x0d && buffall[ii2] == 0x0a)
                            {
                                headerend = ii2 + 1;
                            }
                        }
                    }
                
                }

                // Output starting with '<' is treated as having no header block, even if a blank
                // line appears later.
                if (totalsize > 0 && buffall[0] == '<')
                    headerend = 0;
                
                if (headerend != 0)
                {

                    byte[] headerbuf = new byte[headerend];
                    ii = 0; for (; ii < headerbuf.Length; ii++)
                    {
                        headerbuf[ii] = buffall[ii];
                    }
                    // Header bytes are decoded as UTF-8 and each line becomes a response header.
                    SetResponseHeader(Encoding.UTF8.GetString(headerbuf, 0, headerbuf.Length));
                }
                

                // The body is everything after headerend, or the whole output when no header block
                // was found.
                byte[] bodybuf = new byte[totalsize - headerend];
                ii = 0; for (; ii < bodybuf.Length; ii++)
                {
                    bodybuf[ii] = buffall[headerend + ii];
                }

                return bodybuf;
        }
		
		/// <summary>
		/// Stops at the first empty or CR-only line, or at a line without a colon. Name and value
		/// are trimmed, which removes the trailing CR, so "Status: 302\r" adds header "Status" with
		/// value "302".
		/// </summary>
		public void SetResponseHeader(string str)
		{
			string[] lines=str.Split('\n');
			for(int i = 0; i < lines.Length; i++)
			{
				if(lines[i]==String.Empty || lines[i]=="\r")
					break;
				int pos=lines[i].IndexOf(":");
				if(pos<0)
					break;
				string hstr=lines[i].Substring(0,pos);
				hstr=hstr.Trim();
				string vstr=lines[i].Substring(pos+1);
				vstr=vstr.Trim();
				res.AddHeader(hstr,vstr);
			}
		}
        public void SetEnv(string key, string value)
        {
			// Passes each pair to SampleSetEnvironmentVariable.SetEnvironmentVariableEx.
			SampleSetEnvironmentVariable.SetEnvironmentVariableEx(key,value);
        }
        public string GetHeaderLine(string[] str)
        {
            int ii;
            string ret = String.Empty;
            for (ii = 0; ii < str.Length; ii++)
            {
                if (ii == 0)
                {
                    ret = str[ii];
                }
                else
                {
                    ret = ret + ", " + str[ii];
                }
            }
            return ret;
        }
        /// <summary>
        /// Builds a Cookie header value such as "a=1; b=2" from names and values only.
        /// </summary>
        public string GetCookieLine(CookieCollection col)
        {
            int ii;
            string ret = String.Empty;
            for (ii = 0; ii < col.Count; ii++)
            {
                Cookie c=col[ii];
                if (ii == 0)
                {
                    ret = c.Name + "=" + c.Value;
                }
                else
                {
                    ret = ret + "; " + c.Name + "=" + c.Value;
                }
            }
            return ret;
        }

        /// <summary>
        /// Unmatched platforms and versions, non-Windows ones included, yield plain "Windows".
        /// </summary>
        private string GetOSString()
        {
            OperatingSystem osInfo = Environment.OSVersion;

            string myOSstr = "Windows";

            switch (osInfo.Platform)
            {
                case PlatformID.Win32Windows:
                    if (osInfo.Version.Major == 4)
                    {
                        switch (osInfo.Version.Minor)
                        {
                            case 0:
                                myOSstr = "Windows 95";
                                break;
                            case 10:
                                myOSstr = "Windows 98";
                                break;
                            case 90:
                                myOSstr = "Windows Me";
                                break;
                        }
                    }
                    break;
                case PlatformID.Win32NT:
                    if (osInfo.Version.Major == 4)
                    {
                        myOSstr = "Windows NT 4.0";
                    }
                    else if (osInfo.Version.Major == 5)
                    {
                        switch (osInfo.Version.Minor)
                        {
                            case 0:
                                myOSstr = "Windows 2000";
                                break;
                            case 1:
                                myOSstr = "Windows XP";
                                break;
                            case 2:
                                myOSstr = "Windows Server 2003";
                                break;
                        }
                    }
                    else if (osInfo.Version.Major == 6)
                    {
                        switch (osInfo.Version.Minor)
                        {
                            case 0:
                                myOSstr = "Windows Vista";
                                break;
                        }
                    }
                    break;
            }
            return myOSstr;
        }

        /// <summary>
        /// Each variable is set on every call, with an empty value when the request lacks the data.
        /// </summary>
        public void SetEnvlist(string ext)
        {
			// 環境変数を登録
			
			if(querystring!=null && querystring!=String.Empty)
			{
                SetEnv("QUERY_STRING", querystring);
			}
			else
			{
                SetEnv("QUERY_STRING", String.Empty);
			}
            if (req.HttpMethod != null)
            {
                SetEnv("REQUEST_METHOD", req.HttpMethod);
            }
            else
            {
                SetEnv("REQUEST_METHOD", String.Empty);
            }
            if (req.AcceptTypes != null)
            {
                SetEnv("HTTP_ACCEPT", GetHeaderLine(req.AcceptTypes));
            }
            else
            {
                SetEnv("HTTP_ACCEPT", String.Empty);
            }
            // ContentLength64 is -1 when the length is unknown, so only positive lengths are
            // published.
            if (req.ContentLength64 > 0)
            {
                SetEnv("CONTENT_LENGTH", req.ContentLength64.ToString());
            }
            else
            {
                SetEnv("CONTENT_LENGTH", String.Empty);
            }
            if (req.Cookies != null && req.Cookies.Count > 0)
            {
                SetEnv("HTTP_COOKIE", GetCookieLine(req.Cookies));
            }
            else
            {
                SetEnv("HTTP_COOKIE", String.Empty);
            }
            if (req.UserLanguages != null)
            {
                SetEnv("HTTP_ACCEPT_LANGUAGE", GetHeaderLine(req.UserLanguages));
            }
            else
            {
                SetEnv("HTTP_ACCEPT_LANGUAGE", String.Empty);
            }
            if (req.UrlReferrer != null)
            {
                SetEnv("HTTP_REFERER", req.UrlReferrer.ToString());
            }
            else
            {
                SetEnv("HTTP_REFERER", String.Empty);
            }
            if (req.UserAgent != null)
            {
                SetEnv("HTTP_USER_AGENT", req.UserAgent);
            }
            else
            {
                SetEnv("HTTP_USER_AGENT", String.Empty);
            }
            if (req.UserHostAddress != null)
            {
                SetEnv("SERVER_ADDR", req.UserHostAddress.Split(':')[0]);
            }
            else
            {
                SetEnv("SERVER_ADDR", String.Empty);
            }
            SetEnv("SERVER_PORT", myport);
            if (req.UserHostName != null)
            {
                SetEnv("SERVER_NAME", req.UserHostName);
            }
            else
            {
                SetEnv("SERVER_NAME", String.Empty);
            }
            // The protocol is fixed and does not follow the request's HTTP version.
            SetEnv("SERVER_PROTOCOL", "HTTP/1.0");
            SetEnv("SERVER_SOFTWARE", "Tanjun/1.0 (" + GetOSString() + ")");
            SetEnv("DOCUMENT_ROOT", docroot.Replace('\\', '/'));
            if (req.ContentType != null)
            {
                SetEnv("CONTENT_TYPE", req.ContentType);
            }
            else
            {
                SetEnv("CONTENT_TYPE", String.Empty);
            }
            SetEnv("REMOTE_ADDR", req.RemoteEndPoint.Address.ToString());
            // The full path includes any index file ReadRequest appended, whereas SCRIPT_NAME
            // below is the URL path as requested.
            SetEnv("SCRIPT_FILENAME", Path.GetFullPath(path).Replace('\\', '/'));
            string[] qstr=req.RawUrl.Split('?');
            if (qstr != null)
            {
                SetEnv("SCRIPT_NAME", qstr[0]);
            }
            else
            {
                SetEnv("SCRIPT_NAME", String.Empty);
            }
        }
		
        public void SendResponse()
        {
			
			lock (lockobj)
			{
	            // DELETE removes the mapped file: 200 when deleted, 204 when absent, 500 if
	            // deletion throws.
	            if (req.HttpMethod.ToLower()=="delete")
	            {
	                try
	                {
	                    if (File.Exists(path) == true)
	                    {
	                        File.Delete(path);
	                        res.StatusCode = 200;
	                    }
	                    else
	                    {
	                        res.StatusCode = 204;
	                    }
	                }
	                catch (Exception)
	                {
	                    res.StatusCode = 500;
	                }
	                res.Close();
	                return;
	            }
	            // PUT writes bodybuff to the mapped path: 200 when replacing an existing file, 201
	            // when creating it, 500 on failure.
	            if (req.HttpMethod.ToLower()=="put")
	            {
	                try
	                {
	                    if (File.Exists(path) == true)
	                    {
	                        File.WriteAllBytes(path,bodybuff);
	                        res.StatusCode = 200;
	                    }
	                    else
	                    {
	                        File.WriteAllBytes(path,bodybuff);
	                        res.StatusCode = 201;
	                    }
	                }
	                catch (Exception)
	                {
	                    res.StatusCode = 500;
	                }
	                res.Close();
	                return;
	            }
	            string ext = Path.GetExtension(path);
	            byte[] bodybuf = null;
	            try
	            {
	                if (IsExec(ext) == true)
	                {
	
	                    // cgi
	                    if (ext.ToLower() == ".cgi")
	                    {
	                        // The .cgi extension is replaced by the interpreter's extension read
	                        // from the file's first line.
	                        ext=SetRunCGI(path);
	                    }
	
	                    string dirname = Path.GetDirectoryName(path);
	
	                    // 環境変数を登録
	                    SetEnvlist(ext);
	
	                    bodybuf= RunExec(path, dirname);
	
	
                    // For HEAD the script still runs but its output is discarded and no status is
                    // set here.
                    if (req.HttpMethod.ToLower() != "head")
                    {
                        res.OutputStream.Write(bodybuf, 0, bodybuf.Length);
                        res.StatusCode = 200;
                    }
	
	                }
	                else if (File.Exists(path) == true)
	                {
	                    //ファイルがあったらそのまま出力する
	                    string MimeType = Mime.GetMimeType(ext);
	                    // The Content-Type is whatever Mime.GetMimeType returns for the extension.
	                    res.AddHeader("Content-Type", MimeType);
	
	                    bodybuf = File.ReadAllBytes(path);
						if(req.HttpMethod.ToLower()!="head")
						{
		                    res.OutputStream.Write(bodybuf, 0, bodybuf.Length);
		                    res.StatusCode = 200;
						}

			        
                    }
                    else
                    {
                        // error.html is sent without setting a status code, so the listener's
                        // default applies; without it a 404 is sent with a UTF-16 text body naming
                        // the path.
                        if (req.HttpMethod.ToLower() != "head")
                        {
                            if (File.Exists(docroot + "/error.html"))
                            {
                                bodybuf = File.ReadAllBytes(docroot + "/error.html");
                                string MimeType = Mime.GetMimeType(".html");
                                res.AddHeader("Content-Type", MimeType);
                            }
                            else
                            {
                                res.StatusCode = 404;

                                string NotFoundstr = "Not Found. " + path;
                                bodybuf = Encoding.Unicode.GetBytes(NotFoundstr);
                            }

                            res.OutputStream.Write(bodybuf, 0, bodybuf.Length);
                        }
                        else if (!File.Exists(docroot + "/error.html"))
                            res.StatusCode = 404;
                    }
	            }
	            catch (Exception)
	            {
	                
	                // Any exception above yields 501 with a UTF-16 "Error." body; failures while
	                // writing it are ignored so res.Close still runs.
	                try
	                {
	                    res.StatusCode = 501;
	                    string errorstr = "Error.";
	                    bodybuf = Encoding.Unicode.GetBytes(errorstr);
	                    res.OutputStream.Write(bodybuf,0,bodybuf.Length);
	                }
	                catch (Exception)
	                {
	                }
	            }
	
	
	            // Closing here, inside the lock, ends every non-DELETE and non-PUT response.
	            res.Close();
			}
	    }
	}
}
