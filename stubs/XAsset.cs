// Replacement for XAsset: project files (the update folder's copy first), file:// and http:// loads,
// downloads and the record of finished ones, all run from the frame loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Plugins.XAsset
{
    public class Asset
    {
        internal Task<byte[]> task;
        public string name, text, error;
        public UnityEngine.Object asset, owner;
        public Action<Asset> completed;

        public void Require(UnityEngine.Object o) => owner = o;
        public void Release() { asset = null; text = null; }
    }

    public static class Assets
    {
        internal static readonly HttpClient http = new HttpClient();
        static readonly List<Asset> loading = new List<Asset>();

        public static void Initialize(Action onSuccess, Action<string> onError)
        {
            if (GameObject.Find("[Assets]") == null) new GameObject("[Assets]").AddComponent<Updater>();
            onSuccess();
        }

        public static Asset Load(string path, Type type)
        {
            path = path.Replace('\\', '/');
            var file = File.Exists(Utility.updatePath + path) ? Utility.updatePath + path : path;
            return Begin(path, () => File.ReadAllBytesAsync(file));
        }

        public static Asset LoadAsync(string url, Type type) =>
            Begin(url, () => url.StartsWith("file://") ? File.ReadAllBytesAsync(new Uri(url).LocalPath) : http.GetByteArrayAsync(url));

        static Asset Begin(string name, Func<Task<byte[]>> read)
        {
            var a = new Asset { name = name, task = Task.Run(read) };
            loading.Add(a);
            return a;
        }

        class Updater : MonoBehaviour
        {
            void Update()
            {
                foreach (var a in loading.Where(a => a.task.IsCompleted).ToArray())
                {
                    loading.Remove(a);
                    if (a.task.IsFaulted) a.error = a.task.Exception.InnerException.Message;
                    else
                    {
                        a.text = Encoding.UTF8.GetString(a.task.Result);
                        a.asset = new TextAsset(a.task.Result) { name = a.name };
                    }
                    a.completed?.Invoke(a);
                }
            }
        }
    }

    public static class Utility
    {
        public static string updatePath = Path.GetFullPath("Update") + Path.DirectorySeparatorChar;
        public static string dataPath = Path.GetFullPath("Assets/StreamingAssets") + Path.DirectorySeparatorChar;
        public static string downloadURL;

        public static string GetRelativePath4Update(string path) => updatePath + path;
        public static string GetWebUrlFromDataPath(string filename) => new Uri(dataPath + filename).AbsoluteUri;
        public static string GetDownloadURL(string filename) => downloadURL + filename;
        public static string GetPlatform() => OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "OSX" : "Linux";
    }

    public class Download
    {
        Task<byte[]> task;
        float received;
        public string url, path, version, savePath;
        public float progress;
        public bool isDone;

        public void Start() => task = Task.Run(async () =>
        {
            using var response = await Assets.http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength ?? 0;
            var stream = await response.Content.ReadAsStreamAsync();
            var memory = new MemoryStream();
            var buffer = new byte[8192];
            for (int n; (n = await stream.ReadAsync(buffer)) > 0;)
            {
                memory.Write(buffer, 0, n);
                if (length > 0) received = (float)memory.Length / length;
            }
            return memory.ToArray();
        });

        public void Update()
        {
            if (isDone || task == null) return;
            progress = received;
            if (task.IsFaulted) { Debug.LogError($"{url}: {task.Exception.InnerException.Message}"); task = null; return; }
            if (!task.IsCompletedSuccessfully) return;
            Directory.CreateDirectory(Path.GetDirectoryName(savePath));
            File.WriteAllBytes(savePath, task.Result);
            Versions.done[path] = version;
            progress = 1;
            isDone = true;
        }
    }

    // The record of finished downloads, kept in the update folder.
    public static class Versions
    {
        internal static readonly Dictionary<string, string> done = new Dictionary<string, string>();
        static string file => Utility.updatePath + "download.txt";

        public static void Load()
        {
            done.Clear();
            if (!File.Exists(file)) return;
            foreach (var fields in File.ReadAllLines(file).Select(l => l.Split(':')).Where(f => f.Length > 1))
                done[fields[0]] = fields[1];
        }

        public static void Save()
        {
            Directory.CreateDirectory(Utility.updatePath);
            File.WriteAllLines(file, done.Select(p => $"{p.Key}:{p.Value}"));
        }

        public static void Clear() => done.Clear();
    }
}
