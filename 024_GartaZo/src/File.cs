using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace GartaZo
{
    /// <summary>
    /// Abstracts away a file on the Brasavex Cloud Storage Network. There are methods for getting metadata and tags from the file.  There are methods for getting information about the file and getting a URL pointing to a file hosted on the Brasavex Cloud Storage Network.
    /// </summary>
    public class File : ItemBase
    {
        /// <summary>
        /// Gets the number of bytes in the file.  This value is set when the file is loaded from the network.  It does not change unless the file is loaded again.
        /// </summary>
        public long SizeBytes { get { return sizeBytesField; } }
        /// <summary>
        /// Set once at construction from the attributes or search item. Nothing in this class
        /// updates it.
        /// </summary>
        long sizeBytesField;
        long bytesDownloaded = 0;
        bool isDownloadInProgress = false;
        FileDownloader fileDownloader = null;

        internal File(AccountLogin accountLogin, FSFileAttributes file)
            : base(accountLogin, file)
        {
            this.sizeBytesField = file.SizeBytes;
        }

        internal File(AccountLogin accountLogin, string pathRoot, SearchItem searchItem)
            : base(accountLogin, pathRoot, searchItem)
        {
            this.sizeBytesField = searchItem.SizeBytes;
        }

        /// <summary>
        /// Renames the file.  The file will need to be reloaded to get the new name
        /// </summary>
        /// <param name="newName">The new name for the file.</param>
        public void Rename(string newName)
        {
            APIParam[] parms = new APIParam[] { new APIParam("filePath", path),
                                                new APIParam("newFileName", newName)};

            Transport.ExecuteCommand(APICommands.RENAME_FILE, parms, accountLogin);

            // The local path and name change only after ExecuteCommand returns. If the server call
            // throws, this object still holds the old name.
            path = GetPathWithoutFileName();
            path += newName;
            this.name = newName;
        }

        private string GetPathWithoutFileName()
        {
            // Keeps the trailing slash so a bare name can be appended: "/docs/a.txt" gives
            // "/docs/". A path with no slash gives an empty string.
            int lastSlashIndex = path.LastIndexOf('/');
            return path.Substring(0, lastSlashIndex + 1);
        }

        /// <summary>
        /// Gets a URL for the file.  The URL will not be restricted to a specific IP address and will not expire.  After a file is hosted on the network using this method, it can be performed via a normal web GET request.
        /// </summary>
        /// <returns>A string containing the URL pointing to the file on the Brasavex Cloud Storage Network.</returns>
        public string GetDownloadURL()
        {
            // Passes the largest int as the lifetime, about 68 years in seconds, and no IP
            // restriction.
            return GetDownloadURL(int.MaxValue, null);
        }

        /// <summary>
        /// Gets a URL for the file.  The URL will be restricted to a certain IP address and can be set to expire after a certain amount of time.  After a file is hosted on the network using this method, it can be performed via a normal web GET request.
        /// </summary>
        /// <param name="expirationInSeconds">The number of seconds before the URL will no longer allow access to the file.  The URL will never expire if this value is zero or less.</param>
        /// <param name="restrictedIP">The IP address allowed to use the URL.  The URL can be accessed from all IP addresses if this value is an empty string.</param>
        /// <returns>A string containing the URL pointing to the file on the Brasavex Cloud Storage Network.</returns>
        public string GetDownloadURL(int expirationInSeconds, string restrictedIP)
        {
            // One path goes in, so the first element of the returned array is this file's link.
            return Utilities.GetFileDownloadLinks(accountLogin, new string[] { path }, expirationInSeconds, restrictedIP)[0];
        }

        /// <summary>
        /// Gets the Percentage of bytes that the file has downloaded from calling Download.
        /// </summary>
        /// <returns>The percent of bytes that the file has downloaded to its call to Download.  This value will be between 0 and 100 inclusive.</returns>
        public int GetPercentageDownloaded()
        {
            // Reports 0 until a download method has created the downloader.
            if (fileDownloader == null)
            {
                return 0;
            }

            return fileDownloader.GetPercentageDownloaded();
        }

        /// <summary>
        /// Downloads the file to the system the process is running on.
        /// </summary>
        /// <param name="localFilePath">The path on the local file system to save the file to.</param>
        /// <param name="pathContainsNewFileName">Specifies if the local file path has a new file name in it.  If true, the file will be downloaded to the exact path the user specified in the path parameter.  If false, the path specified in the paramater is check up to see if it is a valid folder.  If it is, the file is then downloaded into the folder and its original name.  If the folder does not exist, the file is saved into the path specified as the file name.</param>
        public void DownloadToLocalFile(string localFilePath, bool pathContainsNewFileName)
        {
            // One downloader is created lazily and kept for the life of this object, so
            // GetPercentageDownloaded reports on whichever download ran last through it.
            if (fileDownloader == null)
            {
                fileDownloader = new FileDownloader(accountLogin);
            }

            fileDownloader.DownloadToLocalFile(this.path, localFilePath, pathContainsNewFileName);
        }

        /// <summary>
        /// Downloads a file from the network and places it in a C# Stream.
        /// </summary>
        /// <param name="writeStream">The stream to copy the file into.  This object is the destination stream.</param>
        public void DownloadToStream(Stream writeStream)
        {
            // Shares the one lazily created downloader with DownloadToLocalFile.
            if (fileDownloader == null)
            {
                fileDownloader = new FileDownloader(accountLogin);
            }

            fileDownloader.DownloadToStream(this.path, writeStream);
        }

        /// <summary>
        /// Removes all metadata off of a file
        /// </summary>
        public void DeleteAllMetadata()
        {
            APIParam[] parms = new APIParam[] { new APIParam("path", path) };

            Transport.ExecuteCommand(APICommands.DELETE_ALL_METADATA, parms, accountLogin);
        }

        /// <summary>
        /// Removes all tags off of a file
        /// </summary>
        public void DeleteAllTags()
        {
            APIParam[] parms = new APIParam[] { new APIParam("path", path) };

            Transport.ExecuteCommand(APICommands.DELETE_ALL_TAGS, parms, accountLogin);
        }

        /// <summary>
        /// Removes specific metadata off of a file
        /// </summary>
        /// <param name="metadataToDelete">An array of strings that are the keys of the metadata to be deleted.</param>
        public void DeleteMetadata(string[] metadataToDelete)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("path", path));
            // Each key becomes its own "metadata" parameter, so the name repeats once per key. An
            // empty array sends only the path.
            foreach (string metadata in metadataToDelete)
            {
                parms.Add(new APIParam("metadata", metadata));
            }

            Transport.ExecuteCommand(APICommands.DELETE_METADATA, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Removes specific tags off of a file
        /// </summary>
        /// <param name="tagsToDelete">An array of strings that are the tags to be deleted from the file.</param>
        public void DeleteTags(string[] tagsToDelete)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("path", path));
            // One "tag" parameter per tag, repeating the name.
            foreach (string tag in tagsToDelete)
            {
                parms.Add(new APIParam("tag", tag));
            }

            Transport.ExecuteCommand(APICommands.DELETE_TAGS, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Gets the metadata from the file that is on the network.
        /// </summary>
        /// <returns>An array of MetadataInfo objects containing the metadata on a file.</returns>
        public MetadataInfo[] GetMetadata()
        {
            APIParam[] parms = new APIParam[] { new APIParam("path", path) };

            XmlDocument xmlDoc = Transport.ExecuteCommand(APICommands.GET_METADATA, parms, accountLogin);

            List<MetadataInfo> metadataInfos = new List<MetadataInfo>();
            // An empty array, not null, comes back when the response has no Metadata nodes.
            XmlNodeList metadataList = xmlDoc.SelectNodes("Response/Metadata");
            foreach (XmlNode metadataNode in metadataList)
            {
                metadataInfos.Add(new MetadataInfo(metadataNode));
            }

            return metadataInfos.ToArray();
        }

        /// <summary>
        /// Gets an array of strings where each string is a tag on the file that is on the network.
        /// </summary>
        /// <returns>An arrray of strings where each string is a tag on the file.</returns>
        public string[] GetTags()
        {
            APIParam[] parms = new APIParam[] { new APIParam("path", path) };

            XmlDocument xmlDoc = Transport.ExecuteCommand(APICommands.GET_TAGS, parms, accountLogin);

            List<string> tags = new List<string>();
            // An empty array, not null, comes back when the response has no Tag nodes.
            XmlNodeList tagList = xmlDoc.SelectNodes("Response/Tag");
            foreach (XmlNode tagNode in tagList)
            {
                tags.Add(tagNode.InnerText);
            }

            return tags.ToArray();
        }

        /// <summary>
        /// Replaces the existing metadata or creates new metadata on the file on the network.  Metadata that is changed or created on a file is not reflected in the SDK object.  To get the changed metatdata from the file, call GetMetadata on the file.
        /// </summary>
        /// <param name="metaDataInfo">An array of objects of type MetadataInfo containg the metadata to store on the file on the network.</param>
        public void SetMetadata(MetadataInfo[] metaDataInfo)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("path", path));

            // Each entry is sent as "Type:Value"; Type "status" with Value "draft" gives
            // "status:draft".
            foreach (MetadataInfo info in metaDataInfo)
            {
                parms.Add(new APIParam("metadata", info.Type + ":" + info.Value));
            }

            Transport.ExecuteCommand(APICommands.SET_METADATA, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Replaces the tags on the file with a new list of tags.
        /// </summary>
        /// <param name="tags">The new list of tags to replacee the old ones with.</param>
        public void SetTags(string[] tags)
        {
            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("path", path));
            // One "tag" parameter per tag. An empty array sends only the path.
            foreach (string tag in tags)
            {
                parms.Add(new APIParam("tag", tag));
            }

            Transport.ExecuteCommand(APICommands.SET_TAGS, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Resizes an image on the network and places it in the same folder as where the file is in.
        /// </summary>
        /// <param name="newFileName">The new file name of the file on the network.</param>
        /// <param name="width">The new width of the file created.</param>
        /// <param name="height">The new height of the file created.</param>
        public void ResizeImage(string newFileName, int width, int height)
        {
            ResizeImage(newFileName, width, height, null);
        }

        /// <summary>
        /// Resizes an image on the network and places it in the same folder as where the file is in.  When the resizing is completed, the specified callback URL will be called.
        /// </summary>
        /// <param name="newFileName">The new file name of the file on the network.</param>
        /// <param name="width">The new width of the file created.</param>
        /// <param name="height">The new height of the file created.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void ResizeImage(string newFileName, int width, int height, string callbackURL)
        {
            // Only the name is checked; width and height go to the server as given.
            if (string.IsNullOrEmpty(newFileName))
            {
                throw new BrasavexException(101, "The new file name cannot be blank.");
            }

            // The new file lands beside this one: for "/docs/a.jpg" and "b.jpg" the destination is
            // "/docs/b.jpg".
            ResizeImage(width, height, GetPathWithoutFileName() + newFileName, callbackURL);
        }

        /// <summary>
        /// Resizes an image on the network and places it in the specified folder.
        /// </summary>
        /// <param name="newFileName">The new file name of the file created.</param>
        /// <param name="newDestinationFolder">The folder on the network to place the newly created file in.</param>
        /// <param name="width">The new width of the file created.</param>
        /// <param name="height">The new height of the file created.</param>
        public void ResizeImage(string newFileName, Folder newDestinationFolder, int width, int height)
        {
            ResizeImage(newFileName, newDestinationFolder, width, height, null);
        }

        /// <summary>
        /// Resizes an image on the network and places it in the specified folder.  When the resizing is completed, the specified callback URL will be called.
        /// </summary>
        /// <param name="newFileName">The new file name of the file created.</param>
        /// <param name="newDestinationFolder">The folder on the network to place the newly created file in.</param>
        /// <param name="width">The new width of the file created.</param>
        /// <param name="height">The new height of the file created.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void ResizeImage(string newFileName, Folder newDestinationFolder, int width, int height, string callbackURL)
        {
            if (string.IsNullOrEmpty(newFileName))
            {
                throw new BrasavexException(101, "The new file name cannot be blank.");
            }

            if (newDestinationFolder == null)
            {
                throw new BrasavexException(101, "The new destination folder can not be empty.");
            }

            // This local shadows the path field. The field, meaning the source file, is still what
            // the overload below sends as srcFilePath. For folder "/pics" and "b.jpg" the
            // destination is "/pics/b.jpg".
            string path = newDestinationFolder.Path + "/" + newFileName;

            ResizeImage(width, height, path, callbackURL);
        }

        /// <summary>
        /// This function resizes an image on the network and places it in the specified location.
        /// </summary>
        /// <param name="width">The new width of the file created.</param>
        /// <param name="height">The new height of the file created.</param>
        /// <param name="newDestinationPath">The path on the network to place the newly created file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void ResizeImage(int width, int height, string newDestinationPath, string callbackURL)
        {
            // Only the destination goes through MakeAbsolutePath with this item's pathRoot;
            // srcFilePath is this file's stored path as is. callbackURL is always added here, even
            // when null, unlike the transcode methods.
            APIParam[] parms = new APIParam[] { new APIParam("srcFilePath", path),
                                                new APIParam("destFilePath", Utilities.MakeAbsolutePath(pathRoot, newDestinationPath)),
                                                new APIParam("width", width.ToString()),
                                                new APIParam("height", height.ToString()),
                                                new APIParam("callbackURL", callbackURL)};

            Transport.ExecuteCommand(APICommands.IMAGE_RESIZE, parms, accountLogin);
        }

        /// <summary>
        /// Roates and Flips an image on the network and stores it in the same folder as the current image.
        /// </summary>
        /// <param name="newFileName">The new file name of the file created.</param>
        /// <param name="rotate">The type of rotation to perform on the file.</param>
        /// <param name="flip">The type of flip to perform on the file.</param>
        public void RotateFlipImage(string newFileName, RotateType rotate, FlipType flip)
        {
            RotateFlipImage(rotate, flip, GetPathWithoutFileName() + newFileName);
        }

        /// <summary>
        /// Roates and Flips an image on the network and stores it in the specified folder.
        /// </summary>
        /// <param name="newFileName">The new file name of the file created.</param>
        /// <param name="newDestinationFolder">The folder on the network to place the newly created file in.</param>
        /// <param name="rotate">The type of rotation to perform on the file.</param>
        /// <param name="flip">The type of flip to perform on the file.</param>
        public void RotateFlipImage(string newFileName, Folder newDestinationFolder, RotateType rotate, FlipType flip)
        {
            if (string.IsNullOrEmpty(newFileName))
            {
                throw new BrasavexException(101, "The new file name cannot be blank.");
            }

            if (newDestinationFolder == null)
            {
                throw new BrasavexException(101, "The new destination folder can not be empty.");
            }

            // Local shadows the path field; the field stays the source in the overload below.
            string path = newDestinationFolder.Path + "/" + newFileName;

            RotateFlipImage(rotate, flip, path);
        }

        /// <summary>
        /// Roates and Flips an image on the network and stores it in the path specified.
        /// </summary>
        /// <param name="rotate">The type of rotation to perform on the file.</param>
        /// <param name="flip">The type of flip to perform on the file.</param>
        /// <param name="newDestinationPath">The path on the network to place the newly created file.</param>
        public void RotateFlipImage(RotateType rotate, FlipType flip, string newDestinationPath)
        {
            // rotate and flip are sent as their enum member names, not their numeric values.
            APIParam[] parms = new APIParam[] { new APIParam("srcFilePath", path),
                                                new APIParam("destFilePath", Utilities.MakeAbsolutePath(pathRoot, newDestinationPath)),
                                                new APIParam("rotate", rotate.ToString()),
                                                new APIParam("flip", flip.ToString())};

            Transport.ExecuteCommand(APICommands.IMAGE_ROTATE_FLIP, parms, accountLogin);
        }

        /// <summary>
        /// Transcodes an audio file to a desired format. The entire process takes place on the server.
        /// </summary>
        /// <param name="newFileName">The name of the new file to be created.</param>
        /// <param name="options">The options to perform on the audio file.</param>
        /// <param name="targetFormat">The new format of the audio file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void TranscodeAudio(string newFileName, AudioTranscodingOptions[] options, TranscodingFormat targetFormat, string callbackURL)
        {
            // The overload below swaps the extension of newFileName for the target format's, so
            // the name may keep the source extension.
            TranscodeAudio(options, GetPathWithoutFileName() + newFileName, targetFormat, callbackURL);
        }

        /// <summary>
        /// Transcodes an audio file to a desired format. The entire process takes place on the server.
        /// </summary>
        /// <param name="newFileName">The name of the new file to be created.</param>
        /// <param name="newDestinationFolder">The folder on the network to place the newly created file in.</param>
        /// <param name="options">The options to perform on the audio file.</param>
        /// <param name="targetFormat">The new format of the audio file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void TranscodeAudio(string newFileName, Folder newDestinationFolder, AudioTranscodingOptions[] options, TranscodingFormat targetFormat, string callbackURL)
        {
            if (string.IsNullOrEmpty(newFileName))
            {
                throw new BrasavexException(101, "The new file name cannot be blank.");
            }

            if (newDestinationFolder == null)
            {
                throw new BrasavexException(101, "The new destination folder can not be empty.");
            }

            // Local shadows the path field; the field stays the source in the overload below.
            string path = newDestinationFolder.Path + "/" + newFileName;

            TranscodeAudio(options, path, targetFormat, callbackURL);
        }

        /// <summary>
        /// Transcodes an audio file to a desired format. The entire process takes place on the server.
        /// </summary>
        /// <param name="options">The options to perform on the audio file.</param>
        /// <param name="newDestinationPath">The new path on the network to store the audio file.  The file name stripped off this path will be used as the file name of the file created</param>
        /// <param name="targetFormat">The new format of the audio file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void TranscodeAudio(AudioTranscodingOptions[] options, string newDestinationPath, TranscodingFormat targetFormat, string callbackURL)
        {
            // The extension after the last dot in the path is replaced by the target format's
            // extension, or appended when there is no dot. With Extension "mp3", "/music/song.wav"
            // and "/music/song" both become "/music/song.mp3".
            int lastDotPos = newDestinationPath.LastIndexOf(".");

            if (lastDotPos == -1)
            {
                newDestinationPath = newDestinationPath + "." + targetFormat.Extension;
            }
            else
            {
                newDestinationPath = newDestinationPath.Substring(0, lastDotPos) + "." + targetFormat.Extension;
            }

            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("srcFilePath", path));
            parms.Add(new APIParam("destFilePath", Utilities.MakeAbsolutePath(pathRoot, newDestinationPath)));

            // Each option's enum member name becomes the parameter name and its Value the
            // parameter value, so every option travels as its own named parameter. A null options
            // array throws NullReferenceException here.
            foreach (AudioTranscodingOptions opt in options)
            {
                parms.Add(new APIParam(opt.AudioTranscodingOptionList.ToString(), opt.Value));
            }

            // An empty or null callbackURL sends no callbackURL parameter at all.
            if (!string.IsNullOrEmpty(callbackURL))
            {
                parms.Add(new APIParam("callbackURL", callbackURL));
            }

            Transport.ExecuteCommand(APICommands.AUDIO_TRANSCODE, parms.ToArray(), accountLogin);
        }

        /// <summary>
        /// Transcodes a video file to a desired format. The entire process takes place on the server.
        /// </summary>
        /// <param name="newFileName">The name of the new file to be created.</param>
        /// <param name="options">The options to perform on the video file.</param>
        /// <param name="targetFormat">The new format of the video file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void TranscodeVideo(string newFileName, VideoTranscodingOptions[] options, TranscodingFormat targetFormat, string callbackURL)
        {
            TranscodeVideo(options, GetPathWithoutFileName() + newFileName, targetFormat, callbackURL);
        }

        /// <summary>
        /// Transcodes a video file to a desired format. The entire process takes place on the server.
        /// </summary>
        /// <param name="newFileName">The name of the new file to be created.</param>
        /// <param name="newDestinationFolder">The folder on the network to place the newly created file in.</param>
        /// <param name="options">The options to perform on the video file.</param>
        /// <param name="targetFormat">The new format of the video file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void TranscodeVideo(string newFileName, Folder newDestinationFolder, VideoTranscodingOptions[] options, TranscodingFormat targetFormat, string callbackURL)
        {
            if (string.IsNullOrEmpty(newFileName))
            {
                throw new BrasavexException(101, "The new file name cannot be blank.");
            }

            if (newDestinationFolder == null)
            {
                throw new BrasavexException(101, "The new destination folder can not be empty.");
            }

            // Local shadows the path field; the field stays the source in the overload below.
            string path = newDestinationFolder.Path + "/" + newFileName;

            TranscodeVideo(options, path, targetFormat, callbackURL);
        }

        /// <summary>
        /// Transcodes a video file to a desired format. The entire process takes place on the server.
        /// </summary>
        /// <param name="options">The options to perform on the video file.</param>
        /// <param name="newDestinationPath">The new path on the network to store the video file.  The file name stripped off this path will be used as the file name of the file created</param>
        /// <param name="targetFormat">The new format of the video file.</param>
        /// <param name="callbackURL">The URL to have called when the operation is completed.  This is for an asynchronous operation.</param>
        public void TranscodeVideo(VideoTranscodingOptions[] options, string newDestinationPath, TranscodingFormat targetFormat, string callbackURL)
        {
            // The extension after the last dot in the path is replaced by the target format's
            // extension, or appended when there is no dot. With Extension "mp4", "/clips/a.avi"
            // and "/clips/a" both become "/clips/a.mp4".
            int lastDotPos = newDestinationPath.LastIndexOf(".");

            if (lastDotPos == -1)
            {
                newDestinationPath = newDestinationPath + "." + targetFormat.Extension;
            }
            else
            {
                newDestinationPath = newDestinationPath.Substring(0, lastDotPos) + "." + targetFormat.Extension;
            }

            List<APIParam> parms = new List<APIParam>();
            parms.Add(new APIParam("srcFilePath", path));
            parms.Add(new APIParam("destFilePath", Utilities.MakeAbsolutePath(pathRoot, newDestinationPath)));

            // As with audio, each option's enum member name is the parameter name, and the
            // callback is added only when a URL is given.
            foreach (VideoTranscodingOptions opt in options)
            {
                parms.Add(new APIParam(opt.VideoTranscodingOptionList.ToString(), opt.Value));
            }

            if (!string.IsNullOrEmpty(callbackURL))
            {
                parms.Add(new APIParam("callbackURL", callbackURL));
            }

            Transport.ExecuteCommand(APICommands.VIDEO_TRANSCODE, parms.ToArray(), accountLogin);
        }
    }
}
