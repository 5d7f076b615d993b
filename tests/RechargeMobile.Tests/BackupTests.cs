/*
 * Checks two things about backups: a backup zip restores the data files and names this machine's
 * application, and a zip that is not a backup is refused before it writes anything.
 */
using System.IO.Compression;

namespace FlexyUSSDWindows.Tests;

public class BackupTests
{
    [Fact]
    public void BackupRestoresTheDataFilesAndNamesItsApplication()
    {
        DataFolder.Fresh();
        PhonebookStore.Save(new[] { new PhonebookEntry { Name = "ALI", PhoneNumber = "0661234567" } });

        var zip = ApplicationBackupService.CreateBackup(new BackupSettings { UseDropbox = true });
        // Emptying the phonebook after the backup means the load below can only find ALI if the
        // restore put him back.
        PhonebookStore.Save(new PhonebookEntry[0]);
        var restored = ApplicationBackupService.RestoreBackup(zip);

        Assert.StartsWith("RECHARGE MOBILE (poste " + Environment.MachineName, restored);
        Assert.Equal("ALI", PhonebookStore.Load().Single().Name);
    }

    [Fact]
    public void ZipThatIsNoBackupIsRefusedAndChangesNothing()
    {
        var data = DataFolder.Fresh();
        var zip = Path.Combine(data, "..", "autre.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("phonebook.json").Open()))
            writer.Write("[]");

        Assert.Throws<InvalidDataException>(() => ApplicationBackupService.RestoreBackup(zip));
        // The data folder is fresh, so finding no phonebook.json here shows the refused restore
        // wrote nothing.
        Assert.False(File.Exists(Path.Combine(data, "phonebook.json")));
    }
}
