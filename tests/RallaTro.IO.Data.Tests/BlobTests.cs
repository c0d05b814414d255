/*
 * Checks that the blob repository returns stored bytes unchanged, for small data and for data
 * longer than 8,000 bytes. It also checks that updates replace the bytes and that the flag updates
 * leave all other fields alone. Blobs are made in each test through Store or CreateOrUpdate on the
 * shared fixture database.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class BlobTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly BlobRepository _blobs = fixture.Get<BlobRepository>();

    /// <summary>
    /// The byte cast wraps, and the i / 256 term shifts each 256-byte run, so misplaced chunks show
    /// up. With seed 7, i = 0 gives 0 but i = 256 gives (1792 + 1) mod 256 = 1.
    /// </summary>
    private static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * seed + i / 256)).ToArray();

    [Fact]
    public void StoredBytesComeBackUnchanged()
    {
        // Includes 0, 128 and 255 to show that edge byte values come back as stored.
        byte[] data = [0, 1, 2, 255, 0, 128];
        var stored = _blobs.Store(data, "logo", "image/png", ".png");

        var found = _blobs.GetById(stored.Id)!;
        Assert.Equal(data, found.Data);
        Assert.Equal(("logo", "image/png", ".png"), (found.Name, found.Type, found.FileExtension));
        Assert.Contains(_blobs.GetAll(), b => b!.Id == stored.Id && b.Data.SequenceEqual(data));

        Assert.True(_blobs.Delete(stored.Id));
        Assert.Null(_blobs.GetById(stored.Id));
        Assert.DoesNotContain(_blobs.GetAll(), b => b!.Id == stored.Id);
    }

    [Fact]
    public void Blob_LargeBytesRoundTripThroughCreateOrUpdateAndUpdate()
    {
        var large = Bytes(20_000, 7);
        var blob = new BlobDataModel { Name = "big", Data = large, Type = "application/octet-stream", FileExtension = ".bin", IsPublic = true };
        Assert.True(_blobs.CreateOrUpdate(blob));
        Assert.Equal(large, _blobs.GetById(blob.Id)!.Data);

        // A shorter value, still over 8,000 bytes, must fully replace the old one with no leftover
        // tail.
        blob.Data = Bytes(9_000, 13);
        blob.Name = "bigger";
        Assert.True(_blobs.CreateOrUpdate(blob));
        var found = _blobs.GetById(blob.Id)!;
        Assert.Equal(blob.Data, found.Data);
        Assert.Equal(("bigger", true), (found.Name, found.IsPublic));

        blob.Data = [42];
        Assert.True(_blobs.Update(blob));
        Assert.Equal([42], _blobs.GetById(blob.Id)!.Data);
    }

    [Fact]
    public void Blob_FlagUpdatesChangeOnlyTheirFlag()
    {
        var data = Bytes(9_000, 3);
        var blob = _blobs.Store(data, "photo", "image/jpeg", ".jpg");
        // Store leaves IsPublic false.
        Assert.False(_blobs.GetById(blob.Id)!.IsPublic);

        Assert.True(_blobs.UpdateIsPublic(blob.Id, true));
        var found = _blobs.GetById(blob.Id)!;
        Assert.Equal((true, false, "photo", "image/jpeg"), (found.IsPublic, found.IsAiGenerated, found.Name, found.Type));
        Assert.Equal(data, found.Data);

        Assert.True(_blobs.UpdateIsAiGenerated(blob.Id, true));
        Assert.True(_blobs.UpdateIsPublic(blob.Id, false));
        found = _blobs.GetById(blob.Id)!;
        Assert.Equal((false, true, ".jpg"), (found.IsPublic, found.IsAiGenerated, found.FileExtension));
        Assert.Equal(data, found.Data);

        // For an id with no row, the update returns false.
        Assert.False(_blobs.UpdateIsPublic(Guid.NewGuid(), true));
    }
}
