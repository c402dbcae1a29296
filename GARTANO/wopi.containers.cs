/*
 * Serves the WOPI container operations over the vault. Each handler acquires the REST handlers it
 * needs and passes a lambda to ReturnContainerResponse, which runs it and writes the result as
 * JSON with a success status. That method maps unauthorized and not-found exceptions to
 * file-unknown and any other exception to a server error. GetContainerObjVer turns the request Id
 * into the container's latest version. Every child or ancestor returned carries a URL from
 * GetPointerUrl, with a new temporary token whose payload is the current request's token data plus
 * that target's endpoint, object version and file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using CyviRel.Web.Service.Structs;
using MFWS.RestHandlers;
using Newtonsoft.Json;

namespace GARTANO
{
    // The container operations. A container is the vault's root folder (containers/{vaultGUID}) or one of its folder
    // objects (containers/{vaultGUID}/{objectType};{objectID}); its child files are the files of the documents in it.
    public partial class wopi
    {
        private void HandleCheckContainerInfoRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            ReturnContainerResponse(context, () =>
            {
                var container = GetContainerObjVer(requestData, objHandler);
                var response = new ContainerInfo();
                // The root (ID 0) is named after the vault, and a folder object after its title.
                response.Name = (container.ID == 0) ? sessionHandler.GetVault().Name : objHandler.GetObject(container).Title;
                response.LicenseCheckForEditIsEnabled = true;
                response.IsEduUser = false;
                return response;
            });
        }

        private void HandleEnumerateChildContainersRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            ReturnContainerResponse(context, () =>
            {
                var childContainers = new List<ContainerPointer>();
                var childFiles = new List<Object>();
                // Each child of the container's latest version gives either a container pointer,
                // when it has no files, or one entry per file, so an object with files is never
                // listed as a container.
                foreach (var child in objHandler.GetChildren(GetContainerObjVer(requestData, objHandler)))
                {
                    // Objects without files are folders
                    if (child.Files.Count == 0) { childContainers.Add(GetContainerPointer(context, requestData, child.Title, child.ObjVer)); }
                    foreach (var file in child.Files)
                    {
                        childFiles.Add(new
                        {
                            Name = file.EscapedName,
                            Url = GetFilePointerUrl(context, requestData, child.ObjVer, file),
                            LastModifiedTime = file.LastModified.ToString("O"),
                            Size = file.Size,
                            Version = ((file.ChangeTimeUtc - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString()
                        });
                    }
                }
                return new { ChildContainers = childContainers, ChildFiles = childFiles };
            });
        }

        private void HandleEnumerateAncestorsRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            ReturnContainerResponse(context, () =>
            {
                // files/{…}/ancestry asks for the ancestors of the token's document, containers/{…}/ancestry for the container's
                var objVer = (requestData.Type == RequestType.EnumerateAncestorsInformation) ? requestData.objVer.toMFType() : GetContainerObjVer(requestData, objHandler);
                var ancestors = new List<ContainerPointer>();
                // Walks up until GetParent gives null, inserting each parent at the front; for
                // folder C inside B inside A this builds [A, B].
                for (var parent = objHandler.GetParent(objVer); parent != null; parent = objHandler.GetParent(parent.ObjVer.toMFType()))
                {
                    ancestors.Insert(0, GetContainerPointer(context, requestData, parent.Title, parent.ObjVer));
                }
                // The vault root goes first, giving [root, A, B]; a request for the root itself
                // adds no root entry.
                if (objVer.ID != 0)
                {
                    // A null folder makes the pointer path just containers/{vaultGUID}, which is
                    // the root.
                    ancestors.Insert(0, GetContainerPointer(context, requestData, sessionHandler.GetVault().Name, null));
                }
                return new { AncestorsWithRootFirst = ancestors };
            });
        }

        private void HandleCreateChildFileRequest(HttpContext context, WopiRequest requestData)
        {
            var objHandler = RestHandler.Acquire<ObjectHandler>(HttpContext.Current);
            ReturnContainerResponse(context, () =>
            {
                // X-WOPI-RelativeTarget asks for that very name, X-WOPI-SuggestedTarget for it or a free one like it; both are UTF-7
                String target;
                var exactName = requestData.headers.TryGetValue("X-WOPI-RelativeTarget", out target);
                if (!exactName) { requestData.headers.TryGetValue("X-WOPI-SuggestedTarget", out target); }
                // The header's characters are taken as ASCII bytes and decoded as UTF-7; when
                // neither header is present, target is null, GetBytes throws, and the client gets
                // a server error.
                target = Encoding.UTF7.GetString(Encoding.ASCII.GetBytes(target));
                var container = GetContainerObjVer(requestData, objHandler);
                // The returned name may differ from the target; for X-WOPI-RelativeTarget any
                // difference is a conflict.
                var fileName = ValidateFileName(logicContext.Vault.ObjectOperations.GetObjectInfo(container, true, false), target);
                if (exactName && fileName != target)
                {
                    ReturnConflictError(context.Response);
                    // The conflict is already written, so null stops ReturnContainerResponse from
                    // writing anything more.
                    return null;
                }
                var newObject = objHandler.CreateObject(container, fileName);
                // The created object's first file is the new file, and its pointer URL carries a
                // token for it.
                return new { Name = newObject.Files[0].EscapedName, Url = GetFilePointerUrl(context, requestData, newObject.ObjVer, newObject.Files[0]) };
            });
        }

        // The root folder has ID 0
        private static CyviRelAPI.ObjVer GetContainerObjVer(WopiRequest requestData, RestHandler handler)
        {
            // An empty Id gives a default ObjVer, whose ID is 0.
            if (requestData.Id.Length == 0) { return new CyviRelAPI.ObjVer(); }
            var ids = requestData.Id.Split(';');
            // Id "7;42" gives type "7" and ID "42" at the latest version; an Id without ';' makes
            // ids[1] throw, which is reported as a server error.
            return handler.Parser.GetObjVer(ids[0], ids[1], "latest");
        }

        private ContainerPointer GetContainerPointer(HttpContext context, WopiRequest requestData, String name, ObjVer folder)
        {
            var pointer = new ContainerPointer();
            pointer.Name = name;
            // With vault GUID G, folder type 0 and ID 5 gives ContainersRequestPath + "G/0;5"; the
            // root gives ContainersRequestPath + "G".
            var path = String.Concat(ContainersRequestPath, requestData.VaultGUID, (folder != null) ? String.Concat("/", folder.Type, ";", folder.ID) : "");
            pointer.Url = GetPointerUrl(context, requestData, path, folder, null);
            return pointer;
        }

        private String GetFilePointerUrl(HttpContext context, WopiRequest requestData, ObjVer objVer, ObjectFile file)
        {
            // File paths add the file's id as a third ';' field after type and object ID.
            var path = String.Concat(FilesRequestPath, requestData.VaultGUID, "/", objVer.Type, ";", objVer.ID, ";", file.IdAsString());
            return GetPointerUrl(context, requestData, path, objVer, file);
        }

        // The URL of a container or file with an access token of its own
        private String GetPointerUrl(HttpContext context, WopiRequest requestData, String path, ObjVer objVer, ObjectFile file)
        {
            var sessionHandler = RestHandler.Acquire<SessionHandler>(HttpContext.Current);
            // Starts from the current request's token data, so the new token keeps that caller's
            // context and only adds the target's endpoint, object version and file.
            var tokenInfo = GetTokenRequestData(context.Request, requestData);
            tokenInfo.Add("EndpointURL", String.Concat(requestData.ServerAddress, "/", WopiPath, "/", path));
            if (objVer != null) { tokenInfo.Add("ObjVer", objVer); }
            if (file != null) { tokenInfo.Add("fileObj", file); }
            var token = sessionHandler.GetTempAuthenticationToken(JsonConvert.SerializeObject(tokenInfo));
            // The endpoint URL with the new token as its access_token query parameter.
            return String.Concat(tokenInfo["EndpointURL"], "?access_token=", token);
        }

        // Writes the operation's response as JSON; null when it has answered already
        private static void ReturnContainerResponse(HttpContext context, Func<Object> operation)
        {
            try
            {
                var response = operation();
                if (response == null) { return; }
                var settings = new JsonSerializerSettings();
                // Properties left null, such as unset ContainerInfo fields, are omitted from the
                // JSON.
                settings.NullValueHandling = NullValueHandling.Ignore;
                context.Response.Write(JsonConvert.SerializeObject(response, settings));
                context.Response.ContentType = "application/json";
                ReturnSuccess(context.Response);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access denied and a missing file both reach the client as file unknown.
                ReturnFileUnknown(context.Response);
            }
            catch (FileNotFoundException)
            {
                ReturnFileUnknown(context.Response);
            }
            catch (Exception ex)
            {
                ReturnServerError(context.Response, ex.Message);
            }
        }
    }
}
