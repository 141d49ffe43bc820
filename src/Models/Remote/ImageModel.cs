using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using fenravio.Common.Utilities;
using fenravio.Models.Local;
using FFImageLoading.Forms;
using Microsoft.AppCenter.Crashes;
using Parse;
using PCLStorage;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace fenravio.Models.Remote
{
    /// <summary>
    /// Keeps the pictures of the "Images" Parse class as files in the SavedImages folder of the
    /// phone's local storage, and picks the source of an image: the saved file, else the embedded
    /// SavedImages resource, else the plain file name from the app's own images.
    /// </summary>
    public static class ImageModel
    {
        /// <summary>
        /// The phone's local storage folder; the pictures are in its "SavedImages" folder.
        /// </summary>
        public static string mRootFolderPath
        {
            get { return FileSystem.Current.LocalStorage.Path; }
        }

        private static string SavedImagesFolderPath
        {
            get { return Path.Combine(mRootFolderPath, "SavedImages"); }
        }

        /// <summary>
        /// Saves every picture changed since the last sync, 1000 per page with three attempts of
        /// 5 seconds each. A picture is a file name ("Name") and its bytes in base64 ("Data"); a
        /// deleted picture has its file removed. The loading page shows the count as it goes.
        /// </summary>
        public static async Task InitializeImageModel(LoadingPage page)
        {
            Directory.CreateDirectory(SavedImagesFolderPath);

            var lastUpdate = UserClassFunctions.GetImageUpdatedDateFromUser();
            DateTime? remoteUpdate = null;
            int queryLimit = 1000, skipCounter = 0;
            ParseQuery<ParseObject> imageQuery = ParseObject.GetQuery("Images")
                .OrderBy("Name")
                .WhereGreaterThan("updatedAt", lastUpdate);

            List<ParseObject> allObjects = new List<ParseObject>();

            if (CrossConnectivity.Current.IsConnected)
            {
                while (true)
                {
                    IEnumerable<ParseObject> imageObjects = null;
                    for (var i = 0; i < 3; i++)
                    {
                        var cancelTime = 5000;
                        try
                        {
                            var source = new CancellationTokenSource(cancelTime);
                            imageObjects = await imageQuery.Limit(queryLimit).Skip(skipCounter).FindAsync(source.Token);
                        }
                        catch (Exception e)
                        {
                            Crashes.TrackError(e);
                            UserDialogs.Instance.Toast(
                                new ToastConfig(MyDevice.InternetErrorMessage1)
                                    .SetBackgroundColor(System.Drawing.Color.Red)
                                    .SetMessageTextColor(System.Drawing.Color.White)
                                    .SetDuration(cancelTime));
                            continue;
                        }
                        break;
                    }
                    if (imageObjects == null) break;
                    var parseObjects = imageObjects as ParseObject[] ?? imageObjects.ToArray();
                    allObjects.AddRange(parseObjects);
                    if (parseObjects.Length < queryLimit) break;
                    skipCounter += queryLimit;
                }
            }

            for (var i = 0; i < allObjects.Count; i++)
            {
                var imageObject = allObjects[i];
                if (page?.stateLabel != null)
                {
                    page.stateLabel.Text = string.Format("Downloading Pictures {0}/{1}", i + 1, allObjects.Count);
                }

                try
                {
                    var filePath = Path.Combine(SavedImagesFolderPath, Path.GetFileName(imageObject.Get<string>("Name")));
                    if (imageObject.ContainsKey("IsDeleted") && imageObject.Get<bool>("IsDeleted"))
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                    }
                    else
                    {
                        File.WriteAllBytes(filePath, Convert.FromBase64String(imageObject.Get<string>("Data")));
                    }
                }
                catch (Exception e)
                {
                    // A broken picture is skipped; its name falls back to the other sources.
                    Crashes.TrackError(e);
                }

                if (!remoteUpdate.HasValue || imageObject.UpdatedAt > remoteUpdate)
                {
                    remoteUpdate = imageObject.UpdatedAt;
                }
            }

            if (remoteUpdate.HasValue)
            {
                UserClassFunctions.AddImagesUpdateDateToUser(remoteUpdate);
            }
        }

        public static void SetImageSource(CachedImage image, string imageName, string imagePath, string enviromentPath)
        {
            if (image == null)
            {
                return;
            }

            image.Source = GetImageSource(imageName, imagePath, enviromentPath);
        }

        public static void SetImageSource(Image image, string imageName, string imagePath, string enviromentPath)
        {
            if (image == null)
            {
                return;
            }

            image.Source = GetImageSource(imageName, imagePath, enviromentPath);
        }

        /// <summary>
        /// One source per image id ("{id}.jpg"), chosen as SetImageSource does.
        /// </summary>
        public static List<ImageSource> GetProductDetailImageSources(List<string> imageIds)
        {
            var imageSources = new List<ImageSource>();
            foreach (var imageId in imageIds)
            {
                var imageName = imageId + ".jpg";
                var imageSource = GetImageSource(imageName,
                    mRootFolderPath + "/SavedImages/" + imageName,
                    MyDevice.BrandFolderName + ".SavedImages." + imageName);
                if (imageSource != null)
                {
                    imageSources.Add(imageSource);
                }
            }

            return imageSources;
        }

        /// <summary>
        /// The saved file at imagePath when it exists, else the embedded resource enviromentPath
        /// when the app carries imageName among its SavedImages resources, else imageName itself.
        /// Null when there is no name at all.
        /// </summary>
        private static ImageSource GetImageSource(string imageName, string imagePath, string enviromentPath)
        {
            if (!string.IsNullOrEmpty(imagePath) && File.Exists(imagePath))
            {
                return ImageSource.FromFile(imagePath);
            }

            if (!string.IsNullOrEmpty(imageName) && !string.IsNullOrEmpty(enviromentPath) &&
                MyDevice.EmbeddedResourceImageNameStrings != null &&
                MyDevice.EmbeddedResourceImageNameStrings.Contains(imageName))
            {
                return ImageSource.FromResource(enviromentPath, typeof(ImageModel).GetTypeInfo().Assembly);
            }

            if (string.IsNullOrEmpty(imageName))
            {
                return null;
            }

            return ImageSource.FromFile(imageName);
        }
    }
}
