/*
 * Tests the backup cycle, with a fresh data directory for each data set. A backup is created from
 * the stored playlists and library, written with a password, and inspected with a missing, a wrong
 * and the right password. It is then queued and applied in a second directory that already holds
 * data. A second test checks that a file which is not a zip is refused by both Inspect and
 * ScheduleRestore and that nothing is queued. The AppData collection keeps these tests from
 * running in parallel with other tests that share application data.
 */
using System.Text.Json;

namespace MeltaLio.Tests;

[Collection("AppData")]
public class BackupTests
{
    [Fact]
    public void A_backup_is_created_encrypted_inspected_and_restored_at_the_next_start()
    {
        var source = TestData.NewDataDirectory();
        var list = Path.Combine(source, "Yerel.M3U");
        File.WriteAllText(list, "#EXTM3U\n#EXTINF:-1,Kanal\nhttp://host/1.ts\n");
        var local = TestData.Entry(list);
        PlaylistStore.Save([local, PlaylistLoader.CreateUrlEntry("https://lists.example/tv.m3u", "Uzak")!]);
        var library = new LibraryState();
        library.Items["a"] = new LibraryItem { IsFavorite = true, LastWatchedAt = DateTimeOffset.Now };
        library.Items["b"] = new LibraryItem { IsFavorite = false };
        LibraryStore.Save(library);

        var archive = Backup.CreateArchive("1.0.0", out var created);
        // The expected counts are two playlists, one favorite ("a") and one watched item ("a" is
        // the only item with LastWatchedAt). The archive in memory is not yet encrypted.
        Assert.Equal(("1.0.0", 2, 1, 1, false), (created.AppVersion, created.Playlists, created.Favorites, created.Watched, created.Encrypted));

        var file = Path.Combine(TestData.NewFolder(), Backup.SuggestedFileName);
        Backup.WriteFile(file, archive, "parola");
        Assert.True(Backup.IsEncrypted(file));
        // An empty password on an encrypted file is reported as missing, not wrong, so
        // WrongPassword is false.
        Assert.False(Assert.Throws<BackupPasswordException>(() => Backup.Inspect(file, "", out _)).WrongPassword);
        Assert.True(Assert.Throws<BackupPasswordException>(() => Backup.Inspect(file, "yanlış", out _)).WrongPassword);
        var inspected = Backup.Inspect(file, "parola", out var opened);
        Assert.Equal((2, 1, true), (inspected.Playlists, inspected.Favorites, inspected.Encrypted));

        // The backup is restored into another installation that already has data of its own.
        var target = TestData.NewDataDirectory();
        PlaylistStore.Save([TestData.Entry("/tmp/başka.m3u")]);
        Backup.ScheduleRestore(opened);
        Backup.ApplyPendingRestore("1.0.0");

        // Applying the restore removes the queued file and keeps exactly one automatic backup in
        // the backups folder.
        Assert.False(File.Exists(Path.Combine(target, "pending-restore.zip")));
        Assert.Single(Directory.GetFiles(Path.Combine(target, "backups"), "otomatik-*.bgyedek"));
        var restored = PlaylistStore.Load();
        // The target's own playlist is gone, so the restore replaces the stored playlists rather
        // than merging with them.
        Assert.Equal(["Test", "Uzak"], restored.Select(entry => entry.Name));
        // The local list file is copied into imported-playlists under the entry's id, and the
        // restored entry points to that copy.
        Assert.Equal(Path.Combine(target, "imported-playlists", local.Id + ".m3u"), restored[0].Path);
        Assert.Equal(File.ReadAllText(list), File.ReadAllText(restored[0].Path));
        Assert.True(LibraryStore.Load().Items["a"].IsFavorite);
    }

    [Fact]
    public void Files_that_are_not_backups_are_refused_before_they_are_queued()
    {
        TestData.NewDataDirectory();
        var file = Path.Combine(TestData.NewFolder(), "x.bgyedek");
        File.WriteAllText(file, "zip değil");

        Assert.Throws<InvalidDataException>(() => Backup.Inspect(file, "", out _));
        // Raw bytes that are not an archive are refused before anything is queued.
        Assert.Throws<InvalidDataException>(() => Backup.ScheduleRestore([1, 2, 3]));
        Assert.False(File.Exists(Path.Combine(AppPaths.DataDirectory, "pending-restore.zip")));
    }
}
