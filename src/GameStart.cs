/*
 * Boots the game. In Server mode it compares a local versions file with one fetched from
 * serverIP:port, downloads the changed entries one at a time through Update, rewrites the local
 * versions file and then raises completed. In Local mode it raises completed at once. The
 * completed handler reads every Lua module named in Data/Require.json into luaRequires and, when
 * the last one arrives, calls Initialize, which runs start.lua and creates the Lua game through
 * Game.New. State and message track progress and are shown in loadingState every frame, and
 * application pause and quit are passed on to the Lua game.
 */
using System.Collections.Generic;
using System;
using System.IO;
using System.Text;
using UnityEngine;
using Plugins.XAsset;
using Patterns;
using TMPro;
using XLua;
using SimpleJSON;
using UnityEngine.UI;

[Hotfix]
public class GameStart : SingletonMB<GameStart>
{
    /// <summary>
    /// Moves Wait, Checking, WaitDownload, Downloading, Completed as the update runs; OnError
    /// switches to Error when the server versions file fails to load or Assets fails to
    /// reinitialize.
    /// </summary>
    public enum State
    {
        Wait,
        Checking,
        WaitDownload,
        Downloading,
        Completed,
        Error,
    }

    //服务器缓存
    Dictionary<string, string> _versions = new Dictionary<string, string>();

    //服务器版号
    Dictionary<string, string> _serverVersions = new Dictionary<string, string>();

    //服务器更新列表
    readonly List<Download> _downloads = new List<Download>();

    public string serverIP = "127.0.0.1";
    public int port = 8888;

    public State state;

    [SerializeField]
    string versionsTxt = "versions.txt";
    //改变资源释放目录，不在工程里，随时带走和更新。
    string res = "Assets\\Res\\";
    /// <summary>
    /// Maps each Require.json entry to the raw bytes of its Lua file; CustomLoaderMethod serves
    /// require calls from here before falling back to Resources.
    /// </summary>
    Dictionary<string, byte[]> luaRequires = new Dictionary<string, byte[]>();
    /// <summary>
    /// Raised when the update finishes or, in Local mode, directly from Start; Start subscribes the
    /// Require.json loading to it.
    /// </summary>
    public Action completed;
    public Action resLoaded;
    /// <summary>
    /// Receives the current download's url and its progress from 0 to 1 on each frame that download
    /// is not yet done.
    /// </summary>
    public Action<string, float> progress;
    public Action<string> onError;



    public string message = "等待开始游戏";
    //更新索引
    int _downloadIndex;
    public LuaEnv luaEnv;
    [HideInInspector]
    public Transform UIMain;
    /// <summary>
    /// Reached only after every module listed in Require.json is in luaRequires, so start.lua can
    /// require them through CustomLoaderMethod.
    /// </summary>
    void Initialize()
    {
        // 16:9 divided by the screen's height-to-width ratio: a 1080 wide, 1920 high screen gives
        // 1.7778/1.7778 = 1, and a 1080 by 2340 one gives 1.7778/2.1667 ≈ 0.82.
        scale = 1.7777778f / ((float)Screen.height / Screen.width);
        luaEnv = new LuaEnv();
        //添加Lua代码加载器
        luaEnv.AddLoader(CustomLoaderMethod);
        //准备,加载STARTUP逻辑Lua文件
        Assets.Load(res+"Lua/start.lua.txt", typeof(UnityEngine.Object)).completed += (Asset a) =>
        {
            Screen.sleepTimeout = 120;
            TextAsset ta = Instantiate(a.asset) as TextAsset;
            luaEnv.DoString(ta.text);
            // Set right after start.lua runs and before Game.New, so it does not mean the Lua game
            // has finished init.
            IsInitialized = true;

            // Game.New must be defined by start.lua; its result has to match IGame, and init,
            // close and focus are the only calls C# makes into the game.
            GameNew g = luaEnv.Global.GetInPath<GameNew>("Game.New");
            _game = g();
            _game.init();
        };
    }

    //cs和Lua通过约定的接口交互
    [CSharpCallLua]
    public interface IGame
    {
        void init();
        void close();
        void focus(bool focus);
    }

    [CSharpCallLua]
    public delegate IGame GameNew();

    public bool IsInitialized { get; private set; }


    private List<Asset> loadedAssets = new List<Asset>();

    private IGame _game;

    public TextMeshProUGUI loadingState;

    public float scale;
    public enum GameRes
    {
        Local,
        Server
    }
    public GameRes resType;

    /// <summary>
    /// Lua require names use dots, so 'ui.main' becomes 'ui/main' and is looked up in luaRequires
    /// by that exact key, otherwise Resources ui/main.lua is loaded as a TextAsset; fileName is by
    /// ref, so the caller gets the rewritten name.
    /// </summary>
    byte[] CustomLoaderMethod(ref string fileName)
    {
        fileName = fileName.Replace(".", "/");
        if (luaRequires.ContainsKey(fileName))
        {
            return luaRequires[fileName];
        }
        return Resources.Load<TextAsset>(fileName + ".lua").bytes;

    }
    void Start()
    {
        // Subscribed before the Local branch below invokes completed; otherwise Local mode would
        // raise an event with no handler and never load Lua.
        completed += () =>
        {
            Assets.Initialize(() =>
            {
                Assets.Load(res+"Data/Require.json", typeof(UnityEngine.Object)).completed += (Asset a) => {
                    TextAsset json = Instantiate(a.asset) as TextAsset;
                    // Require.json must hold a JSON array of module names; the asset and its copy
                    // are released as soon as the array is parsed.
                    JSONArray arr = JSON.Parse(json.text) as JSONArray;
                    a.Release();
                    Destroy(json);
                    // Counts down as each module arrives; whichever load brings it to zero calls
                    // Initialize, whatever order the loads finish in.
                    int fileLenght = arr.Count;
                    for(int i = 0; i<arr.Count;i++)
                    {
                        string resLoadPath = res + "Required/" + arr[i].Value + ".lua.txt";
                        // Names containing a slash are loaded with a backslash after Required
                        // instead of a forward slash.
                        if (arr[i].Value.Contains("/"))
                        {
                            resLoadPath = res + "Required\\" + arr[i].Value + ".lua.txt";
                        }

                        // The for variable is shared by every closure, so j copies it per pass;
                        // without it each callback would see the final value arr.Count.
                        int j = i;
                        Assets.Load(resLoadPath, typeof(UnityEngine.Object)).completed += (b) =>
                        {
                            TextAsset t = Instantiate(b.asset) as TextAsset;
                            // Keyed by the name exactly as written in Require.json; a repeated
                            // name makes Dictionary.Add throw.
                            luaRequires.Add(arr[j].Value, t.bytes);
                            b.Release();
                            Destroy(t);

                            fileLenght--;
                            if (fileLenght == 0)
                            {
                                Initialize();
                            }
                        };
                    }                     
                };
            }, error =>
            {
                Debug.Log(error);
            });
        };       

        // Local mode skips the version check and goes straight to loading Lua.
        if (resType == GameRes.Server)
        {
            state = State.Wait;
            // downloadURL is set before Check, so every GetDownloadURL call in LoadVersions points
            // at this server.
            Versions.Load();
            Utility.downloadURL = $"http://{serverIP}:{port}/";
            Check();
        }
        else
        {
            if (completed != null) completed();
        }

    }

    /// <summary>
    /// Raises onError with the text and sets Error, after which Update stops advancing downloads
    /// because it only works while Downloading.
    /// </summary>
    void OnError(string e)
    {
        if (onError != null) onError(e);
        message = e;
        state = State.Error;
    }

    void OnProgress(string arg1, float arg2)
    {
        // Only the percentage is kept, e.g. 0.456 shows as 46%; the url argument is ignored.
        message = $"{(arg2 * 100):F0}%";
    }



    /// <summary>
    /// Returns to a fresh state: removes the directory holding Utility.updatePath with everything
    /// downloaded, resets all update bookkeeping and version maps, and deletes download.txt.
    /// </summary>
    void Clear()
    {
        var dirname = Path.GetDirectoryName(Utility.updatePath);
        if (Directory.Exists(dirname))
        {
            Directory.Delete(dirname, true);
        }

        _downloads.Clear();
        _downloadIndex = 0;
        _versions.Clear();
        _serverVersions.Clear();

        message = "等待进入游戏";
        state = State.Wait;

        Versions.Clear();



        var path = Utility.updatePath + "download.txt";
        print(path);

        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    //更新信息


    void Check()
    {
        // The local versions file is read from the update folder; on first run it is copied there
        // from the app's data path so later runs compare against it. If neither source loads, an
        // empty string is used and every server entry counts as changed.
        Assets.Initialize(() =>
        {
            //获取本地的版本信息
            var path = Utility.GetRelativePath4Update(versionsTxt);
            if (!File.Exists(path))
            {
                //获取本地的资源信息
                var asset = Assets.LoadAsync(Utility.GetWebUrlFromDataPath(versionsTxt), typeof(TextAsset));
                asset.completed += a =>
                {

                    if (asset.error != null)
                    {
                        asset.Release();
                        LoadVersions(string.Empty);
                    }
                    else
                    {
                        var dirname = Path.GetDirectoryName(path);
                        if (!Directory.Exists(dirname))
                        {
                            Directory.CreateDirectory(dirname);
                        }
                        File.WriteAllText(path, asset.text);
                        LoadVersions(asset.text);
                        asset.Release();
                    }
                };
            }
            else
            {
                LoadVersions(File.ReadAllText(path));
            }
        }, error =>
        {
            LoadVersions(string.Empty);
        });
        // Progress is only raised from Update while Downloading, which begins later in
        // LoadVersions.
        progress += OnProgress;
        state = State.Checking;
    }

    void Update()
    {
        // Only one download runs at a time: the current one is polled each frame and, once done,
        // the next is started, or Complete runs after the last.
        if (state == State.Downloading && _downloadIndex < _downloads.Count)
        {
            var d = _downloads[_downloadIndex];
            d.Update();
            if (d.isDone)
            {
                _downloadIndex++;

                if (_downloadIndex == _downloads.Count)
                {
                    Complete();
                }
                else
                {
                    _downloads[_downloadIndex].Start();
                }
            }
            else
            {
                // Reported only on frames where the current download is still running.
                if (progress != null) progress(d.url, d.progress);
            }
        }

        // Refreshed every frame in every state, so loadingState must be assigned.
        loadingState.text = $"{state}:{message}";
    }

    /// <summary>
    /// Prefabs are instantiated once, passed to Require and destroyed after three seconds; every
    /// asset, prefab or not, is kept in loadedAssets.
    /// </summary>
    void OnAssetLoaded(Asset asset)
    {
        /*预先加载prefab优化*/
        if (asset.name.EndsWith(".prefab"))
        {
            var o = UnityEngine.Object.Instantiate(asset.asset);
            o.name = asset.asset.name;
            asset.Require(o);
            UnityEngine.Object.Destroy(o, 3);
        }
        loadedAssets.Add(asset);
    }
    /// <summary>
    /// Copies the server version of each finished download into _versions, stopping at the first
    /// unfinished one, then rewrites the versions file as key:value lines and reinitializes Assets
    /// before raising completed. With nothing downloaded it raises completed directly.
    /// </summary>
    void Complete()
    {
        Versions.Save();
        if (_downloads.Count > 0)
        {
            for (var i = 0; i < _downloads.Count; i++)
            {
                var d = _downloads[i];
                if (!d.isDone)
                {
                    break;
                }

                // A download whose path has no server version keeps its old entry in _versions, or
                // none.
                if (_serverVersions.ContainsKey(d.path))
                {
                    _versions[d.path] = _serverVersions[d.path];
                }
            }

            var manifestFiles = new StringBuilder();
            foreach (var pair in _versions)
            {
                manifestFiles.AppendLine($"{pair.Key}:{pair.Value}");
            }

            var path = Utility.GetRelativePath4Update(versionsTxt);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.WriteAllText(path, manifestFiles.ToString());
            Assets.Initialize(() =>
            {
                if (completed != null) completed();
            }, OnError);
            // State and message are set right away, before the reinitialization callback raises
            // completed.
            state = State.Completed;
            message = $"{_downloads.Count} files has update.";
        }
        else
        {
            if (completed != null) completed();
            message = "nothing to update.";
            state = State.Completed;
        }
    }

    /// <summary>
    /// Starts only the first download; Update starts each next one when the previous finishes.
    /// _downloads must not be empty here.
    /// </summary>
    void Download()
    {
        _downloadIndex = 0;
        _downloads[_downloadIndex].Start();
        state = State.Downloading;
    }


    /// <summary>
    /// An entry is changed when it is missing locally or its version string differs: local
    /// 'a.bundle:1' against server 'a.bundle:2' queues a download. One more download for the
    /// platform-named file is appended after them, so it is fetched last.
    /// </summary>
    void LoadVersions(string text)
    {
        LoadText2Map(text, ref _versions);

        var asset = Assets.LoadAsync(Utility.GetDownloadURL(versionsTxt), typeof(TextAsset));
        asset.completed += a =>
        {
            if (asset.error != null)
            {
                asset.Release();
                OnError(asset.error);
                return;
            }
            LoadText2Map(asset.text, ref _serverVersions);
            asset.Release();
            foreach (var pair in _serverVersions)
            {
                string version;
                if (!_versions.TryGetValue(pair.Key, out version) || !version.Equals(pair.Value))
                {
                    var savePath = Utility.GetRelativePath4Update(pair.Key);
                    // Server keys are joined onto the update folder, so a key such as '../x' that
                    // resolves outside it is skipped rather than written.
                    if (!IsInsideUpdatePath(savePath))
                    {
                        Debug.LogWarning($"skip update entry outside update folder: {pair.Key}");
                        continue;
                    }
                    var d = new Download();
                    d.url = Utility.GetDownloadURL(pair.Key);
                    d.path = pair.Key;
                    d.version = pair.Value;
                    d.savePath = savePath;
                    _downloads.Add(d);
                }
            }

            if (_downloads.Count == 0)
            {
                Complete();
            }
            else
            {
                var d = new Download();
                d.url = Utility.GetDownloadURL(Utility.GetPlatform());
                d.path = Utility.GetPlatform();
                d.savePath = Utility.GetRelativePath4Update(Utility.GetPlatform());
                _downloads.Add(d);
                // WaitDownload is set and Download is called straight away, so the state moves on
                // to Downloading in the same callback.
                state = State.WaitDownload;
                message = $"检查到有 {_downloads.Count} 个文件需要更新，点 Download 开始更新。";
                Download();
            }
        };
    }

    /// <summary>
    /// Both paths are made absolute, and the root gets a trailing separator so a sibling such as
    /// 'update2/x' does not pass as inside 'update'; an empty update base falls back to the current
    /// directory.
    /// </summary>
    static bool IsInsideUpdatePath(string path)
    {
        var basePath = Utility.GetRelativePath4Update(string.Empty);
        var root = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? Directory.GetCurrentDirectory() : basePath);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
        {
            root += Path.DirectorySeparatorChar;
        }
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.Ordinal);
    }

    /// <summary>
    /// Each line is split on ':' and the first two parts are kept, so 'a/b.bundle:3:x' maps
    /// 'a/b.bundle' to '3'. Lines without ':' are skipped, a repeated key makes Dictionary.Add
    /// throw, and the map is cleared first so a previous load is replaced.
    /// </summary>
    static void LoadText2Map(string text, ref Dictionary<string, string> map)
    {
        map.Clear();
        using (var textReader = new StringReader(text))
        {
            while (true)
            {
                var line = textReader.ReadLine();
                if (line == null)
                {
                    break;
                }
                var strArray = line.Split(':');
                if (strArray.Length > 1)
                {
                    map.Add(strArray[0], strArray[1]);
                }
            }
        }
    }

    private void OnApplicationQuit()
    {
        if (_game != null) _game.close();
    }

    private void OnApplicationFocus(bool focus)
    {
    }

    /// <summary>
    /// Pause is passed inverted: the Lua game gets focus(false) on pause and focus(true) on resume,
    /// while OnApplicationFocus passes nothing.
    /// </summary>
    private void OnApplicationPause(bool pause)
    {
        if (_game != null) _game.focus(!pause);
    }

    /// <summary>
    /// Looked up by name on every access; GameObject.Find only returns active objects, and a
    /// missing Canvas makes .transform throw.
    /// </summary>
    public Transform UIRoot
    {
        get
        {
            return GameObject.Find("Canvas").transform;
        }
    }
    public Transform UIDialogue
    {
        get
        {
            return GameObject.Find("Dialogue").transform;
        }
    }

}
