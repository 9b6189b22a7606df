/*
 * Fetches a remote JSON descriptor and its image, caches both under the persistent data folder,
 * and raises OnDailyEventShouldBeShown when the event is enabled and the daily show limit allows.
 * The constructor prepares the storage folders and reads the last saved descriptor.
 * CheckDailyEvent then runs as a coroutine: it fetches index.json from the root URL, saves it,
 * loads the image through loadImage and finally calls showDailyEventIfNeeded. The image is read
 * from a local copy when one exists and downloaded otherwise, and other files in the image folder
 * are deleted when an image is loaded. Show counts and the last show day live in PlayerPrefs, so
 * the limit carries across launches.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace Client
{
    public class DailyEvent
    {
        /// <summary>
        /// Serializable so JsonUtility can fill these public fields from matching keys in
        /// index.json.
        /// </summary>
        [Serializable]
        public struct DailyEventData
        {
            public bool Enabled;
            public string ImageFilename;
            public string URL;
            /// <summary>
            /// A value of 0 lifts the daily limit in showDailyEventIfNeeded.
            /// </summary>
            public int MaxShowCountPerDay;
            public string StatisticTag;
        }
        private static string PATH_TO_STORAGE = Path.Combine(PersistentDataPath.persistentDataPath, "DailyEvent");
        private static string PATH_TO_IMAGES = Path.Combine(PersistentDataPath.persistentDataPath, "DailyEvent/Images");

        private String rootURL;

        /// <summary>
        /// Non-null only while the index request is in flight, which stops a second CheckDailyEvent
        /// call from starting another fetch.
        /// </summary>
        private WWW webRequest;
        private WWW imageWebRequest;

        /// <summary>
        /// Set only after the image has loaded, so a parsed descriptor whose image failed to load
        /// is never shown.
        /// </summary>
        private bool dataAvailable;
        private DailyEventData dailyEventData;

        private bool cachedDataAvailable;
        /// <summary>
        /// Read from disk in the constructor and replaced after each successful fetch; in this
        /// class it is used only to detect a changed image filename.
        /// </summary>
        private DailyEventData cachedEventData;

        private Texture image;
        /// <summary>
        /// Limits the event to one display per instance, whatever the daily limit allows.
        /// </summary>
        private bool alreadyShownThisRun;

        public Action<DailyEventData, Texture> OnDailyEventShouldBeShown;

        public IEnumerator CheckDailyEvent(IPlayerData data)
        {
            // Nothing happens on the player's first launch.
            if (!data.IsFirstLaunch.Get())
            {
                // Fetches only when no image-backed data is held yet, a root URL exists and no
                // fetch is running; otherwise it takes the local path below.
                if (!dataAvailable && !string.IsNullOrEmpty(rootURL) && webRequest == null)
                {
                    webRequest = new WWW(rootURL + "/index.json");
                    yield return webRequest;
                    if (webRequest.error == null)
                    {
                        bool success = true;
                        try
                        {
                            dailyEventData = JsonUtility.FromJson<DailyEventData>(webRequest.text);
                        }
                        catch (Exception e)
                        {
                            success = false;
                            Log.e("DailyEvent data can't be parsed {0} | {1}", webRequest.text, e);
                        }

                        if (success)
                        {
                            // A new image filename means the texture in memory belongs to the old
                            // event, so it is destroyed and cleared, which makes loadImage fetch
                            // the new one.
                            if (cachedDataAvailable && cachedEventData.ImageFilename != dailyEventData.ImageFilename)
                            {
                                if (image != null)
                                {
                                    GameObject.Destroy(image);
                                    image = null;
                                }
                            }

                            // The raw response text is saved so the constructor can read it on the
                            // next run.
                            File.WriteAllText(Path.Combine(PATH_TO_STORAGE, "index.json"), webRequest.text);
                            cachedEventData = dailyEventData;

                            yield return loadImage();
                            showDailyEventIfNeeded();
                        }
                        
                    }
                    else
                    {
                        Log.e("Daily event error {0}", webRequest.error);
                    }
                    // Reached on both success and failure, so the request is released and the
                    // field reset, which lets a later call fetch again.
                    webRequest.Dispose();
                    webRequest = null;
                }
                else
                {
                    // With data already held, loadImage returns at once while the texture is still
                    // in memory.
                    if (dataAvailable)
                        yield return loadImage();
                    showDailyEventIfNeeded();
                }
            }
        }

        private IEnumerator loadImage()
        {
            // A texture that is already loaded skips all work, including the folder cleanup.
            if (image == null)
            {
                String localImagePath = Path.Combine(PATH_TO_IMAGES, dailyEventData.ImageFilename);
                // Rejects filenames that resolve outside the image folder before anything is
                // deleted or written.
                if (!isInsideImagesFolder(localImagePath))
                {
                    Log.e("DailyEvent image filename is invalid {0}", dailyEventData.ImageFilename);
                    yield break;
                }
                // Keeps only the current event's image on disk and removes the older ones.
                foreach (String f in Directory.GetFiles(PATH_TO_IMAGES))
                {
                    if(f != localImagePath)
                        File.Delete(f);
                }
                bool isLocal;
                
                if (File.Exists(localImagePath))
                {
                    // A saved copy is read through the file protocol, so no network access is
                    // needed.
                    imageWebRequest = new WWW("file:///" + localImagePath);
                    isLocal = true;
                }
                else
                {
                    imageWebRequest = new WWW(rootURL + "/" + dailyEventData.ImageFilename);
                    isLocal = false;
                }
                yield return imageWebRequest;

                if (imageWebRequest.error == null)
                {
                    // Only downloaded bytes are written, so reading a local copy never rewrites
                    // the file.
                    if(!isLocal)
                        File.WriteAllBytes(localImagePath, imageWebRequest.bytes);
                    image = imageWebRequest.texture;
                    dataAvailable = true;
                }
                else
                {
                    Log.d(imageWebRequest.error);
                }

                imageWebRequest.Dispose();
                imageWebRequest = null;
            }
        }

        private static bool isInsideImagesFolder(string path)
        {
            // Appending the separator stops a sibling folder such as Images2 from passing the
            // prefix test. Example: ImageFilename a.png resolves to .../DailyEvent/Images/a.png
            // and passes, while ../index.json resolves to .../DailyEvent/index.json and is
            // rejected.
            string basePath = Path.GetFullPath(PATH_TO_IMAGES).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal);
        }

        private void showDailyEventIfNeeded()
        {
            int showCount = PlayerPrefs.GetInt("dailyEventShowCount", 0);
            long lastShowUnixTime = Convert.ToInt64(PlayerPrefs.GetString("dailyEventLastShowData", "0"));
            DateTime lastShowTime = DateTime.FromFileTime(lastShowUnixTime);
            DateTime nowDate = DateTime.Now.Date;
            TimeSpan timeSpan = nowDate - lastShowTime;
            if (timeSpan.TotalDays > 0) // if day passed - reset show count
            {
                showCount = 0;
                PlayerPrefs.SetInt("dailyEventShowCount", showCount);
            }

            if (!alreadyShownThisRun && dataAvailable && dailyEventData.Enabled)
            {
                // Example: with MaxShowCountPerDay 3 and a stored count of 2, the event is shown
                // and the count becomes 3, so later calls skip it until the count is reset.
                if (showCount < dailyEventData.MaxShowCountPerDay || dailyEventData.MaxShowCountPerDay == 0)
                {
                    // Without a subscriber nothing is shown and neither the count nor the run flag
                    // changes, so a later call can still show the event.
                    if (OnDailyEventShouldBeShown != null)
                    {
                        OnDailyEventShouldBeShown(dailyEventData, image);
                        alreadyShownThisRun = true;
                        showCount++;
                        PlayerPrefs.SetInt("dailyEventShowCount", showCount);
                        PlayerPrefs.SetString("dailyEventLastShowData", nowDate.ToFileTimeUtc().ToString());
                    }
                }
            }
        }

        public DailyEvent(String url)
        {
            rootURL = url;
            // Both folders must exist before loadImage lists or writes into the image folder.
            if (!Directory.Exists(PATH_TO_STORAGE))
            {
                Directory.CreateDirectory(PATH_TO_STORAGE);
            }
            if (!Directory.Exists(PATH_TO_IMAGES))
            {
                Directory.CreateDirectory(PATH_TO_IMAGES);
            }

            String indexFile = Path.Combine(PATH_TO_STORAGE, "index.json");
            if (File.Exists(indexFile))
            {
                String indexFileText = File.ReadAllText(indexFile);
                try
                {
                    cachedEventData = JsonUtility.FromJson<DailyEventData>(indexFileText);
                    cachedDataAvailable = true;
                }
                catch (Exception)
                {
                    // A saved descriptor that cannot be parsed is removed, so later runs start
                    // without a cache.
                    File.Delete(indexFile);
                }
            }
        }
    }
}
