// Stand-in for CyviRel.Extensibility.ExternalRepositories: identities, requests, responses and errors of the connector SDK.
using System;
using System.Collections.Generic;

namespace CyviRel.Extensibility.ExternalRepositories
{
    /// <summary>
    /// Identifies an item of an external repository. Equal by value: same kind and same id.
    /// </summary>
    [Serializable]
    public class Identity
    {
        public Identity(string id)
        {
            this.Id = id;
        }

        public string Id { get; }

        public static bool operator ==(Identity left, Identity right)
        {
            return ReferenceEquals(left, right) || (!(left is null) && left.Equals(right));
        }

        public static bool operator !=(Identity left, Identity right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return obj is Identity other && this.GetType() == other.GetType() && this.Id == other.Id;
        }

        public override int GetHashCode()
        {
            return this.Id?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return this.Id;
        }
    }

    [Serializable]
    public class FolderIdentity : Identity
    {
        public FolderIdentity(string id)
            : base(id)
        {
        }
    }

    [Serializable]
    public class ObjectIdentity : Identity
    {
        /// <summary>
        /// Compares the object ids only, so all versions of an object match.
        /// </summary>
        public static readonly IEqualityComparer<ObjectIdentity> EqualityComparer = new ObjectIdComparer();

        public ObjectIdentity(string id)
            : base(id)
        {
        }

        [Serializable]
        private sealed class ObjectIdComparer : IEqualityComparer<ObjectIdentity>
        {
            public bool Equals(ObjectIdentity x, ObjectIdentity y)
            {
                return ReferenceEquals(x, y) || (!(x is null) && !(y is null) && x.Id == y.Id);
            }

            public int GetHashCode(ObjectIdentity obj)
            {
                return obj.Id?.GetHashCode() ?? 0;
            }
        }
    }

    /// <summary>
    /// One version of an object; a null version stands for the latest one.
    /// </summary>
    [Serializable]
    public class ObjectVersionIdentity : ObjectIdentity
    {
        public ObjectVersionIdentity(string id, string version, long sortKey)
            : base(id)
        {
            this.Version = version;
            this.SortKey = sortKey;
        }

        public string Version { get; }

        /// <summary>
        /// Orders the versions of an object; a later version has a greater key.
        /// </summary>
        public long SortKey { get; }

        public bool IsLatest => this.Version == null;

        public override bool Equals(object obj)
        {
            return base.Equals(obj) && this.Version == ((ObjectVersionIdentity)obj).Version;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            return this.IsLatest ? this.Id : this.Id + " (" + this.Version + ")";
        }
    }

    public enum ErrorType
    {
        InternalError,
        NotFound,
        AccessDenied,
        InvalidParameter,
        AuthenticationFailed,
        Cancelled,
        InvisibleObject,
        ObjectNotFound,
        FolderNotFound,
        DataNotFound,
        ConnectionNotFound,
        ConnectorFailed
    }

    public static class ErrorTypeExtensions
    {
        /// <summary>
        /// True for a failure of the connector or the system behind it, which may pass by itself.
        /// </summary>
        public static bool IsLikelyExternallyTransient(this ErrorType errorType)
        {
            return errorType == ErrorType.ConnectorFailed;
        }

        /// <summary>
        /// True for errors that a new session may not have: failures of the connector, of
        /// authentication or of unknown cause. Answers such as not found or access denied are
        /// the same in any session.
        /// </summary>
        public static bool IsSessionTransient(this ErrorType errorType)
        {
            switch (errorType)
            {
                case ErrorType.InternalError:
                case ErrorType.AuthenticationFailed:
                case ErrorType.ConnectorFailed:
                    return true;
                default:
                    return false;
            }
        }
    }

    public enum ErrorLevel
    {
        Information,
        Warning,
        Critical
    }

    [Serializable]
    public class ErrorInfo
    {
        public ErrorInfo(ErrorType type, string message, Exception exception)
        {
            this.Type = type;
            this.Message = message;
            this.Exception = exception;
        }

        public ErrorInfo(ErrorType type, Exception exception)
            : this(type, exception?.Message, exception)
        {
        }

        public ErrorInfo(ErrorType type, string message)
            : this(type, message, null)
        {
        }

        public ErrorType Type { get; }

        public string Message { get; }

        public Exception Exception { get; }

        public override string ToString()
        {
            return this.Type + ": " + this.Message;
        }
    }

    /// <summary>
    /// The answer for one requested item: a result, or an error.
    /// </summary>
    public interface IResponse
    {
        bool Successful { get; }

        ErrorInfo Error { get; }

        object Result { get; }

        Identity RequestedIdentity { get; }
    }

    public interface IResponseFactory<TRequestedIdentity, TResponse>
    {
        TResponse CreateErrorResponse(TRequestedIdentity identity, ErrorInfo error);
    }

    [Serializable]
    public abstract class Response<TIdentity, TResult> : IResponse
        where TIdentity : Identity
    {
        protected Response(TIdentity requestedIdentity, TResult result)
        {
            this.RequestedIdentity = requestedIdentity;
            this.Result = result;
        }

        protected Response(TIdentity requestedIdentity, ErrorInfo error)
        {
            this.RequestedIdentity = requestedIdentity;
            this.Error = error;
        }

        public TIdentity RequestedIdentity { get; }

        public TResult Result { get; }

        public ErrorInfo Error { get; }

        public bool Successful => this.Error == null;

        object IResponse.Result => this.Result;

        Identity IResponse.RequestedIdentity => this.RequestedIdentity;
    }

    [Serializable]
    public class ObjectVersionDataResponse : Response<ObjectVersionIdentity, ObjectVersionData>
    {
        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ObjectVersionData result)
            : base(requestedIdentity, result)
        {
        }

        public ObjectVersionDataResponse(ObjectVersionIdentity requestedIdentity, ErrorInfo error)
            : base(requestedIdentity, error)
        {
        }
    }

    [Serializable]
    public class FolderDataResponse : Response<FolderIdentity, FolderData>
    {
        public FolderDataResponse(FolderIdentity requestedIdentity, FolderData result)
            : base(requestedIdentity, result)
        {
        }

        public FolderDataResponse(FolderIdentity requestedIdentity, ErrorInfo error)
            : base(requestedIdentity, error)
        {
        }
    }

    /// <summary>
    /// Whether a version is still visible to the user, and which version is the latest visible one.
    /// </summary>
    [Serializable]
    public class VersionVisibilityCheckResponse : Response<ObjectVersionIdentity, ObjectVersionIdentity>
    {
        public VersionVisibilityCheckResponse(ObjectVersionIdentity requestedIdentity, bool visible, ObjectVersionIdentity latestVisibleVersion)
            : base(requestedIdentity, latestVisibleVersion)
        {
            this.Visible = visible;
        }

        public VersionVisibilityCheckResponse(ObjectVersionIdentity requestedIdentity, ErrorInfo error)
            : base(requestedIdentity, error)
        {
        }

        public bool Visible { get; }

        /// <summary>
        /// Null when no version is visible.
        /// </summary>
        public ObjectVersionIdentity LatestVisibleVersion => this.Result;
    }

    [Serializable]
    public class IndexingInfo
    {
        public DateTime? LastChangeUtc { get; set; }
    }

    [Serializable]
    public class ObjectVersionInfo
    {
        public DateTime? LastModifiedUtc { get; set; }
    }

    [Serializable]
    public class ObjectVersionData
    {
        public ObjectVersionIdentity Identity { get; set; }

        /// <summary>
        /// Null when the connector does not give it.
        /// </summary>
        public IndexingInfo IndexingInfo { get; set; }

        public ObjectVersionInfo ObjectInfo { get; set; }

        /// <summary>
        /// The repository's name of the object's type.
        /// </summary>
        public string ObjectType { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// The property values by the repository's property name.
        /// </summary>
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();

        public List<FileData> Files { get; set; } = new List<FileData>();

        public bool IsValid()
        {
            return this.Identity != null;
        }
    }

    [Serializable]
    public class FileData
    {
        public string Id { get; set; }

        public string Version { get; set; }

        public string Title { get; set; }

        public string Extension { get; set; }

        public long Size { get; set; }

        public DateTime LastModifiedUtc { get; set; }
    }

    [Serializable]
    public class FolderInfo
    {
        public FolderIdentity Identity { get; set; }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(this.Identity?.Id);
        }
    }

    [Serializable]
    public class FolderData
    {
        public FolderIdentity Identity { get; set; }

        public FolderInfo FolderInfo { get; set; }

        /// <summary>
        /// The object that the folder itself is, if any.
        /// </summary>
        public ObjectVersionData ObjectData { get; set; }

        public bool IsValid()
        {
            return this.Identity != null;
        }
    }

    [Serializable]
    public class FolderContents
    {
        public List<FolderData> Folders { get; set; } = new List<FolderData>();

        public List<ObjectVersionData> Objects { get; set; } = new List<ObjectVersionData>();
    }

    public enum RequestPartUsage
    {
        NotRequired,
        Optional,
        Required
    }

    public enum MissingValues
    {
        Ignore
    }

    /// <summary>
    /// Which parts of object data a session should return.
    /// </summary>
    [Serializable]
    public class ObjectVersionDataRequest
    {
    }

    [Serializable]
    public class FolderDataRequest
    {
    }

    [Serializable]
    public class FolderContentsRequest
    {
    }

    [Serializable]
    public class UserDataRequest
    {
    }

    [Serializable]
    public class UserData
    {
        public Identity Identity { get; set; }

        public UserInfo UserInfo { get; set; }

        public UserMemberships Memberships { get; set; }
    }

    [Serializable]
    public class UserInfo
    {
        public string UserName { get; set; }
    }

    [Serializable]
    public class UserMemberships
    {
        public List<UserGroup> UserGroups { get; set; } = new List<UserGroup>();
    }

    [Serializable]
    public class UserGroup
    {
        public Identity Identity { get; set; }

        public string Name { get; set; }
    }
}
