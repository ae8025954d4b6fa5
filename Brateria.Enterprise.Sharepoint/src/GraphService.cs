/*
 * Wraps one Graph client for work on SharePoint document libraries: resolving site and drive ids,
 * then listing, downloading, uploading, moving, hashing, updating list fields of and deleting
 * drive items. Callers typically get a site id from GetSiteIdByUrl, turn it into a drive id with
 * GetDriveIdByName, and pass that drive id to the item operations. The listing methods follow
 * Graph's nextLink paging and map items to DriveItemDto, and DownloadAndMoveAllFilesInSpFolder
 * chains listing, download and move. The only shared state is the read-only client set in the
 * constructor.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using System.Collections.Generic;
using System.IO;
using Brateria.Enterprise.Sharepoint.Models;
using System.Security.Cryptography;

namespace Brateria.Enterprise.Sharepoint
{
    public class GraphService
    {
        /// <summary>
        /// Built once per instance and used by every method, so all calls share the same
        /// credentials.
        /// </summary>
        private readonly GraphServiceClient _graphClient;

        public GraphService(string clientId, string tenantId, string clientSecret)
        {
            _graphClient = GraphClientGenerator.GenerateGraphClient(clientId, tenantId, clientSecret);
        }

        /// <summary>
        /// Returns the same client instance as an already completed task, for callers that need
        /// Graph calls this class does not cover.
        /// </summary>
        public Task<GraphServiceClient> GetClient()
        {
            return Task.FromResult(_graphClient);
        }

        public async Task<string> GetSiteIdByUrl(string hostname, string sitePath)
        {
            // Addresses the site as "hostname:path", the form Graph accepts for looking up a site
            // by server-relative path.
            var site = await _graphClient.Sites[$"{hostname}:{sitePath}"].GetAsync()
                ?? throw new InvalidOperationException($"SharePoint site '{hostname}:{sitePath}' was not found.");

            var siteIdentifier = site.Id
                ?? throw new InvalidOperationException($"SharePoint site '{hostname}:{sitePath}' does not have an id.");

            // Graph site ids are returned as "hostname,siteCollectionId,siteId".
            var siteIdentifierParts = siteIdentifier.Split(',');
            // Fewer than two segments means there is no second part to return.
            if (siteIdentifierParts.Length < 2)
            {
                throw new InvalidOperationException($"SharePoint site id '{siteIdentifier}' has an unexpected format.");
            }

            // Returns only the second segment, so for an id "h,A,B" the result is "A", not the
            // full composite id.
            return siteIdentifierParts[1];
        }

        public async Task<string> GetDriveIdByName(string siteId, string driveName)
        {
            var drives = await _graphClient.Sites[siteId].Drives.GetAsync();

            // Matches the name case-insensitively and takes the first hit; a null response or
            // value list falls through to the exception below.
            var drive = drives?.Value?.FirstOrDefault(d =>
                    string.Equals(d.Name, driveName, StringComparison.OrdinalIgnoreCase));

            return drive?.Id
                ?? throw new InvalidOperationException($"Drive '{driveName}' was not found for site '{siteId}'.");
        }

        /// <summary>
        /// Returns true when the local file exists after the copy; a missing content stream throws
        /// FileNotFoundException instead of returning false.
        /// </summary>
        public async Task<bool> DownloadSpFile(string driveId, string fileId, string fileName)
        {
            var stream = await _graphClient.Drives[driveId].Items[fileId].Content.GetAsync()
                ?? throw new FileNotFoundException($"SharePoint file '{fileId}' was not found in drive '{driveId}'.");

            try
            {
                // FileMode.Create overwrites any existing local file with the same name.
                await using var fileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
                await stream.CopyToAsync(fileStream);
                return File.Exists(fileName);
            }
            finally
            {
                // The Graph content stream is disposed here whether or not the copy succeeded.
                await stream.DisposeAsync();
            }
        }

        public async Task MoveSpFile(string driveId, string fileId, string destinationFolderPath, string? destinationDriveId = null)
        {
            try
            {
                // Without a destination drive the file moves within its own drive.
                var destDriveId = destinationDriveId ?? driveId;

                DriveItem destinationFolder;
                try
                {
                    // The destination folder is resolved to its id because the move is expressed
                    // as a new parent reference.
                    var folder = await _graphClient.Drives[destDriveId].Root.ItemWithPath(destinationFolderPath).GetAsync();

                    var folderId = folder?.Id ?? throw new InvalidOperationException($"Destination folder '{destinationFolderPath}' was not found in drive '{destDriveId}'.");
                    destinationFolder = new DriveItem
                    {
                        ParentReference = new ItemReference
                        {
                            Id = folderId
                        }
                    };
                }
                catch (Exception ex)
                {
                    // Any failure while finding the destination, including the not-found exception
                    // above, is rewrapped with this message.
                    throw new InvalidOperationException($"De doelmap kan niet worden gevonden in deze drive.", ex);
                }

                // Patching only ParentReference moves the item and keeps its name.
                await _graphClient.Drives[driveId].Items[fileId].PatchAsync(destinationFolder);
            }
            catch (Exception ex)
            {
                // Only exceptions whose message contains this exact text are swallowed; the
                // wrapper thrown at the destination lookup carries a different message, so it is
                // rethrown.
                if (!ex.Message.Contains("The resource could not be found.", StringComparison.Ordinal))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// True only when the path resolves to an item that is not a folder.
        /// </summary>
        public async Task<bool> CheckSpFileExists(string driveId, string folderPath)
        {
            // Leading and trailing slashes are trimmed so the path is relative to the drive root.
            var driveItem = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).GetAsync();

            return driveItem != null && driveItem.Folder is null;
        }

        public async Task<bool> CheckSpFolderPathExists(string driveId, string folderPath)
        {
            var driveItem = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).GetAsync();

            return driveItem != null && driveItem.Folder != null;
        }

        /// <summary>
        /// Returns true if folderName already exists as a folder under folderPath, otherwise
        /// creates it and reports whether Graph returned a folder.
        /// </summary>
        public async Task<bool> CreateSpFolderPathIfNotExists(string driveId, string folderPath, string folderName)
        {
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                throw new ArgumentException("Folder path cannot be null or empty.", nameof(folderPath));
            }

            try
            {
                // If the lookup succeeds, its result is returned directly, so creation is
                // attempted only when the lookup throws ODataError, such as for a missing path.
                return await CheckSpFolderPathExists(driveId, CombineGraphPath(folderPath, folderName));
            }
            catch (ODataError ex)
            {
                // The error is discarded on purpose so control falls through to the creation step.
                _ = ex;
            }

            // If the folder path does not exist, create it
            try
            {
                // With the "rename" conflict behavior Graph gives the new folder a different name
                // instead of failing when the name is taken.
                var newFolder = new DriveItem
                {
                    Name = folderName,
                    Folder = new Folder(),
                    AdditionalData = new Dictionary<string, object>
                    {
                        { "@microsoft.graph.conflictBehavior", "rename" }
                    }
                };

                // The parent folder at folderPath must already exist; only the last level is
                // created.
                var createdFolder = await _graphClient.Drives[driveId].Root
                    .ItemWithPath(folderPath)
                    .Children
                    .PostAsync(newFolder);

                return createdFolder?.Folder is not null;
            }
            catch (Exception ex)
            {
                // Any creation error is wrapped, with the original as the inner exception.
                throw new InvalidOperationException("Failed to create the SharePoint folder.", ex);
            }
        }

        public async Task UploadSpFile(string driveId, string folderPath, string localFilePath, string? customFileName = null)
        {
            // An empty or whitespace custom name falls back to the local file's own name.
            var fileName = string.IsNullOrWhiteSpace(customFileName)
                ? Path.GetFileName(localFilePath)
                : customFileName;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException("The local file path does not contain a file name.", nameof(localFilePath));
            }

            // FileShare.Read lets other readers open the local file during the upload.
            await using var stream = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var targetPath = CombineGraphPath(folderPath, fileName);

            // Writing content to a path creates the file there or replaces the file already at
            // that path.
            await _graphClient.Drives[driveId].Root
                .ItemWithPath(targetPath)
                .Content
                .PutAsync(stream);
        }

        public async Task<List<DriveItemDto>> GetAllFilesInSpFolderAsList(string driveId, string folderPath)
        {
            // The first page comes from the children endpoint; later pages are fetched from the
            // nextLink URL.
            var response = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).Children.GetAsync();

            var files = new List<DriveItemDto>();
            while (response != null)
            {
                foreach (var item in EnumerateItems(response))
                {
                    // Folders and other non-file children are skipped.
                    if (item.File is not null)
                    {
                        var dto = DriveItemMapper.ToDto(item);
                        files.Add(dto);
                    }

                }


                if (!string.IsNullOrEmpty(response.OdataNextLink))
                {
                    // The nextLink is a full URL, so it is sent as the URL template of a raw GET
                    // request.
                    var requestInformation = new Microsoft.Kiota.Abstractions.RequestInformation
                    {
                        HttpMethod = Microsoft.Kiota.Abstractions.Method.GET,
                        UrlTemplate = response.OdataNextLink
                    };

                    response = await _graphClient.RequestAdapter.SendAsync(requestInformation, DriveItemCollectionResponse.CreateFromDiscriminatorValue);
                }
                else
                {
                    // Ends the loop once a page has no nextLink.
                    response = null;
                }
            }

            return files;
        }

        public async Task<List<DriveItemDto>> GetAllFoldersInSpFolderAsList(string driveId, string folderPath)
        {
            var response = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath.Trim('/')).Children.GetAsync();

            var folders = new List<DriveItemDto>();
            while (response is not null)
            {
                foreach (var item in EnumerateItems(response))
                {
                    object? value = null;
                    // Reads the creator's email, if any, from the untyped extra data of the user
                    // identity.
                    item.CreatedBy?.User?.AdditionalData?.TryGetValue("email", out value);
                    // A folder is kept only if its creator has an email and it has a non-empty
                    // name and id.
                    if (item.Folder != null && value != null && !string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Id))
                    {
                        var dto = DriveItemMapper.ToDto(item);
                        folders.Add(dto);
                    }
                }

                if (!string.IsNullOrEmpty(response.OdataNextLink))
                {
                    var requestInformation = new Microsoft.Kiota.Abstractions.RequestInformation
                    {
                        HttpMethod = Microsoft.Kiota.Abstractions.Method.GET,
                        UrlTemplate = response.OdataNextLink
                    };

                    response = await _graphClient.RequestAdapter.SendAsync(requestInformation, DriveItemCollectionResponse.CreateFromDiscriminatorValue);
                }
                else
                {
                    response = null;
                }
            }

            return folders;
        }

        public async Task<List<DriveItemDto>> GetAllFoldersInSpDriveRootAsList(string driveId)
        {
            // Reads the drive root's children by the "root" item alias instead of by path.
            var response = await _graphClient.Drives[driveId].Items["root"].Children.GetAsync();

            var folders = new List<DriveItemDto>();
            while (response is not null)
            {
                foreach (var item in EnumerateItems(response))
                {
                    object? value = null;
                    item.CreatedBy?.User?.AdditionalData?.TryGetValue("email", out value);
                    if (item.Folder != null && value != null && !string.IsNullOrEmpty(item.Name) && !string.IsNullOrEmpty(item.Id))
                    {
                        var dto = DriveItemMapper.ToDto(item);
                        folders.Add(dto);
                    }
                }

                // Unlike the two listing methods above, this one follows the nextLink with WithUrl
                // on the same request builder.
                if (response.OdataNextLink is not null)
                {
                    response = await _graphClient.Drives[driveId].Items["root"].Children.WithUrl(response.OdataNextLink).GetAsync();
                }
                else
                {
                    response = null;
                }
            }

            return folders;
        }

        /// <summary>
        /// For each file in folderName, downloads it into localFolderName and, if that worked,
        /// moves it into folderName's "Processing" subfolder, which must already exist.
        /// </summary>
        public async Task DownloadAndMoveAllFilesInSpFolder(string driveId, string folderName, string localFolderName)
        {
            // The whole list is fetched before any file is moved, so moves do not affect the
            // paging.
            var files = await GetAllFilesInSpFolderAsList(driveId, folderName);
            foreach (var file in files)
            {
                bool downloadedfile = await DownloadSpFile(driveId, file.Id, Path.Combine(localFolderName, file.Name));

                if (downloadedfile)
                    await MoveSpFile(driveId, file.Id, CombineGraphPath(folderName, "Processing"));
            }
        }

        public async Task MoveSpFolder(string driveId, string folderPath, string destinationFolderPath)
        {
            // move a folder from one location to another within the same drive

            var folder = await _graphClient.Drives[driveId].Root.ItemWithPath(folderPath).GetAsync();

            var folderId = folder?.Id ?? throw new InvalidOperationException($"Folder '{folderPath}' was not found in drive '{driveId}'.");


            // The destination is looked up in the same drive as the source.
            var destinationFolder = await _graphClient.Drives[driveId].Root.ItemWithPath(destinationFolderPath).GetAsync();

            var destinationFolderId = destinationFolder?.Id ?? throw new InvalidOperationException($"Destination folder '{destinationFolderPath}' was not found in drive '{driveId}'.");

            var driveItem = new DriveItem
            {
                ParentReference = new ItemReference
                {
                    Id = destinationFolderId
                }
            };

            // Only the parent changes; the folder keeps its name and contents.
            await _graphClient.Drives[driveId].Items[folderId].PatchAsync(driveItem);
        }

        /// <summary>
        /// Returns the SHA-256 of the file content as 64 uppercase hex characters, or null when
        /// Graph returns no content stream.
        /// </summary>
        public async Task<string?> GetSHA256FileHash(string driveId, string fileId)
        {
            // Get the file content as a stream
            var fileStream = await _graphClient.Drives[driveId].Items[fileId].Content.GetAsync();

            if (fileStream == null)
                return null;

            try
            {
                // Compute the SHA256 hash
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] hashBytes = await sha256.ComputeHashAsync(fileStream);
                    return Convert.ToHexString(hashBytes);
                }
            }
            finally
            {
                // The downloaded stream is disposed even if hashing fails.
                await fileStream.DisposeAsync();
            }
        }

        /// <summary>
        /// Sets list fields on the list item behind a drive item, taking keys in properties as
        /// field names and values as new values.
        /// </summary>
        public async Task UpdateSpFile(string driveId, string itemId, Dictionary<string, object> properties)
        {
            var driveItem = await _graphClient.Drives[driveId].Items[itemId].GetAsync(config =>
            {
                // Only sharepointIds is requested, since the site, list and list item ids are all
                // this method needs.
                config.QueryParameters.Select = ["sharepointIds"];
            });

            var sharepointIds = driveItem?.SharepointIds;
            // All three ids are needed to address the list item, so a missing one stops the update
            // before any write.
            if (sharepointIds is null || string.IsNullOrEmpty(sharepointIds.SiteId) || string.IsNullOrEmpty(sharepointIds.ListId) || string.IsNullOrEmpty(sharepointIds.ListItemId))
            {
                throw new InvalidOperationException("Unable to resolve SharePoint IDs from drive item.");
            }

            // The dictionary is passed through as-is, so only the fields it names are sent in the
            // patch.
            var fieldUpdate = new FieldValueSet
            {
                AdditionalData = properties
            };

            await _graphClient.Sites[sharepointIds.SiteId].Lists[sharepointIds.ListId].Items[sharepointIds.ListItemId].Fields.PatchAsync(fieldUpdate);
        }

        public async Task DeleteSpFile(string driveId, string itemId)
        {
            await _graphClient.Drives[driveId].Items[itemId].DeleteAsync();
        }

        private static IEnumerable<DriveItem> EnumerateItems(DriveItemCollectionResponse response)
        {
            // A null response or null value list gives an empty sequence, so the loops need no
            // null checks.
            return response?.Value ?? Enumerable.Empty<DriveItem>();
        }

        private static string CombineGraphPath(string parentPath, string childPath)
        {
            // Joins with a single slash after stripping separators, e.g. ("/Inbox/",
            // "\\Processing/") gives "/Inbox/Processing"; a leading slash on the parent is kept.
            return $"{parentPath.TrimEnd('/', '\\')}/{childPath.Trim('/', '\\')}";
        }
    }

}
