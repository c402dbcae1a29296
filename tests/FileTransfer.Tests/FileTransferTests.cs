/*
 * Exercises file download and upload through the repository connector host against a test vault
 * with the folder connection docs. Most tests drive the server's download and upload commands,
 * then compare the text answers and the files on disk. The rest open FileTransferSession objects
 * directly through Open, to check short reads at the end of a file and cancellation when the host
 * stops. Start stores authentication data for user 5 before any transfer, and each test disposes
 * its vault at the end.
 */
using System;
using System.IO;
using System.Linq;
using CyviRel.Common.Types;
using CyviRel.ExternalConnectorHost.RepositoryConnectorHosting;
using Xunit;

/// <summary>
/// Downloads and uploads of the files of the sample folder connection "docs" (users 5 and 6:
/// alice through kept authentication data, and anonymous).
/// </summary>
public class FileTransferTests
{
    static RepositoryConnectorHost Host(TestVault vault) => vault.Host.RepositoryConnectorHost;

    static FileTransferSession Open(TestVault vault, bool upload, string path)
    {
        // Sessions are opened as user 5, the user Start gives stored authentication data, for the
        // latest version of the item.
        var ctx = Host(vault).CreateCallContext(new CallInformation { UserID = 5 });
        // The repository item id is the path under the connection root with a leading slash, and
        // the file id is the bare file name; for example, "reports/q1.txt" gives "/reports/q1.txt"
        // and "q1.txt".
        var objVer = new ObjVer { RepositoryConnectionId = "docs", RepositoryItemId = "/" + path, Version = ObjVerVersion.Latest() };
        var fileId = new FileId { RepositoryFileId = Path.GetFileName(path) };
        return upload ? Host(vault).OpenFileUpload(ctx, objVer, fileId) : Host(vault).OpenFileDownload(ctx, objVer, fileId);
    }

    static TestVault Start()
    {
        var vault = new TestVault(metadataLayerLicensed: true);
        // Stores an account and password for user 5 on docs through the server's setauth command;
        // the transfers below that name user 5 run with it.
        vault.Server.Execute("setauth docs 5 password Account=alice Password=secret");
        return vault;
    }

    [Fact]
    public void DownloadReadsTheFileInChunksAndGivesTheSessionBack()
    {
        using (var vault = Start())
        {
            // 2500 bytes whose values wrap from 255 back to 0, so a misplaced or repeated chunk
            // changes the bytes that are compared.
            byte[] content = Enumerable.Range(0, 2500).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(vault.Docs("big.bin"), content);
            string output = Path.Combine(vault.Folder, "out.bin");
            Assert.Equal("2500 bytes of docs:/big.bin@" + vault.Version("big.bin") + " big.bin written to " + output,
                vault.Server.Execute("download docs:/big.bin big.bin " + output + " 5"));
            Assert.Equal(content, File.ReadAllBytes(output));
            // The session list is taken after one download and compared after another, so a
            // download that kept its session open would change it.
            string opened = vault.Server.Execute("ext repository Folders docs sessions");
            vault.Server.Execute("download docs:/readme.txt readme.txt " + output + " 5");
            Assert.Equal(opened, vault.Server.Execute("ext repository Folders docs sessions"));
            Assert.StartsWith("error: NotFoundException", vault.Server.Execute("download docs:/gone.txt gone.txt " + output + " 5"));
        }
    }

    [Fact]
    public void UploadCommitsTheContentOnCloseAndTellsTheNewVersion()
    {
        using (var vault = Start())
        {
            string input = Path.Combine(vault.Folder, "in.txt");
            File.WriteAllText(input, new string('x', 1500));
            string before = vault.Version("reports/q1.txt");
            // The upload names the version it starts from. The answer must be the item's new
            // latest version, which differs from that starting version.
            string answer = vault.Server.Execute("upload docs:/reports/q1.txt@" + before + " q1.txt " + input + " 5");
            Assert.Equal("docs:/reports/q1.txt@" + vault.Version("reports/q1.txt"), answer);
            Assert.NotEqual("docs:/reports/q1.txt@" + before, answer);
            Assert.Equal(new string('x', 1500), File.ReadAllText(vault.Docs("reports/q1.txt")));
        }
    }

    [Fact]
    public void ReadsAtTheEndOfTheFileAreShort()
    {
        using (var vault = Start())
        {
            var download = Open(vault, false, "readme.txt");
            int size = (int)download.Size;
            // Reading up to three bytes before the end and then asking for 10 gives 3 bytes in a
            // 10-byte buffer, and a further read gives 0; only the returned count of bytes in the
            // buffer is meaningful.
            download.Read(size - 3, out int first);
            byte[] last = download.Read(10, out int second);
            download.Read(10, out int third);
            download.Close();
            Assert.Equal(Tuple.Create(size - 3, 3, 0, 10), Tuple.Create(first, second, third, last.Length));
            Assert.Equal(File.ReadAllBytes(vault.Docs("readme.txt")).Skip(size - 3), last.Take(3));
        }
    }

    [Fact]
    public void StoppingTheHostCancelsTransfersAndACancelledUploadCommitsNothing()
    {
        using (var vault = Start())
        {
            byte[] before = File.ReadAllBytes(vault.Docs("reports/q1.txt"));
            var download = Open(vault, false, "readme.txt");
            var upload = Open(vault, true, "reports/q1.txt");
            download.Read(1, out _);
            upload.Write(new byte[] { 1, 2, 3 });
            // After PrepareToStop, the open sessions' next read, write and close throw
            // OperationCanceledException. The upload then reports no new version, and the file on
            // disk keeps its earlier bytes.
            Host(vault).PrepareToStop();
            Assert.Throws<OperationCanceledException>(() => download.Read(1, out _));
            Assert.Throws<OperationCanceledException>(() => upload.Write(new byte[] { 4 }));
            Assert.Throws<OperationCanceledException>(() => upload.Close());
            Assert.Null(upload.GetUpdatedObjVer());
            Assert.Equal(before, File.ReadAllBytes(vault.Docs("reports/q1.txt")));
        }
    }

    [Fact]
    public void ARefusedUploadLeavesTheFileAsItWas()
    {
        using (var vault = Start())
        {
            string input = Path.Combine(vault.Folder, "in.txt");
            File.WriteAllText(input, "new");
            byte[] before = File.ReadAllBytes(vault.Docs("reports/q1.txt"));
            string version = vault.Version("reports/q1.txt");
            // Start gave user 6 no authentication data. The refused upload must change neither the
            // content nor the version.
            Assert.StartsWith("error: AccessDeniedException", vault.Server.Execute("upload docs:/reports/q1.txt q1.txt " + input + " 6"));
            Assert.Equal(before, File.ReadAllBytes(vault.Docs("reports/q1.txt")));
            Assert.Equal(version, vault.Version("reports/q1.txt"));
        }
    }
}
