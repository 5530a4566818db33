using PoolSync.Core;
using PoolSync.Core.Crypto;
using PoolSync.Core.Model;
using PoolSync.Core.Recovery;
using PoolSync.Core.Sync;
using static PoolSync.Tests.Fixtures;

namespace PoolSync.Tests;

public class CryptoTests
{
    private static readonly byte[] Key = AccountKey.Generate();

    private static Operation Op(StudyRecord record, string device = "a", long wall = 1)
        => new(record.Key, record, null, new HlcTimestamp(wall, 0, device));

    [Fact]
    public void Changeset_seals_and_opens_and_refuses_tampering_a_wrong_id_and_a_newer_format()
    {
        var changeset = new Changeset(Guid.NewGuid(), [Op(Highlight("h1"))]);
        var box = ChangesetCodec.Seal(Key, changeset);

        Assert.Equal(changeset.Operations[0].Key, ChangesetCodec.Open(Key, changeset.Id, box).Operations[0].Key);

        var tampered = box.ToArray();
        tampered[^1] ^= 1;
        Assert.Null(ChangesetCodec.TryOpen(Key, changeset.Id, tampered));
        Assert.Throws<PoolSyncCryptoException>(() => ChangesetCodec.Open(Key, changeset.Id, tampered));
        Assert.Null(ChangesetCodec.TryOpen(Key, Guid.NewGuid(), box));

        var newer = changeset with { Format = 2 };
        Assert.Throws<UpdateRequiredException>(() => ChangesetCodec.Open(Key, newer.Id, ChangesetCodec.Seal(Key, newer)));
    }

    [Fact]
    public void Snapshot_round_trips_and_one_carrying_conflicts_is_refused()
    {
        var sync = Applier.ApplyLocal(SyncState.Empty, Op(Note("n1", "a")));
        var snapshot = new Snapshot(Guid.NewGuid(), 7, SyncStateDto.From(sync, withConflicts: false));

        var opened = SnapshotCodec.Open(Key, snapshot.Id, 7, SnapshotCodec.Seal(Key, snapshot));
        Assert.Equal("a", opened.State.ToSyncState().State.OfType<Note>().Single().Content);

        var conflicted = sync with
        {
            Conflicts = sync.Conflicts.Add(Note("n1", "a").Key,
                new Conflict(Note("n1", "a").Key, Note("n1", "a"), new(2, 0, "b"), Note("n1", "b"), new(1, 0, "a"))),
        };
        var shared = snapshot with { State = SyncStateDto.From(conflicted, withConflicts: true) };
        Assert.Throws<PoolSyncCryptoException>(() => SnapshotCodec.Open(Key, shared.Id, 7, SnapshotCodec.Seal(Key, shared)));
    }

    [Theory]
    [InlineData(RecoveryLanguage.English)]
    [InlineData(RecoveryLanguage.Portuguese)]
    public void Recovery_phrase_gives_its_entropy_back(RecoveryLanguage language)
    {
        var entropy = AccountKey.Generate();
        var words = RecoveryPhrase.FromEntropy(entropy, language);
        // Accents and case typed by the user are ignored.
        var typed = string.Join("  ", words.Select((w, i) => i == 0 ? w.ToUpperInvariant().Replace("A", "Á") : w));

        Assert.Equal(entropy, RecoveryPhrase.Parse(typed));
    }

    [Fact]
    public void Recovery_phrase_refuses_a_wrong_word_a_wrong_count_and_swapped_words()
    {
        var words = RecoveryPhrase.Generate(RecoveryLanguage.English).ToArray();
        var wrong = words.ToArray();
        wrong[5] = "xyzzy";
        var swapped = words.ToArray();
        var other = Array.FindIndex(swapped, w => w != swapped[0]);
        (swapped[0], swapped[other]) = (swapped[other], swapped[0]);

        Assert.Throws<InvalidRecoveryPhraseException>(() => RecoveryPhrase.Parse(string.Join(' ', wrong)));
        Assert.Throws<InvalidRecoveryPhraseException>(() => RecoveryPhrase.Parse(string.Join(' ', words[1..])));
        Assert.Throws<InvalidRecoveryPhraseException>(() => RecoveryPhrase.Parse(string.Join(' ', swapped)));
    }

    [Fact]
    public void Pairing_code_round_trips_and_refuses_plain_http_and_user_info()
    {
        var qr = new PairingQr(new Uri("https://sync.example/"), Guid.NewGuid(), PairingSecret.Generate());
        var parsed = PairingQr.Parse(qr.ToUri());
        Assert.Equal((qr.Server, qr.PairingId), (parsed.Server, parsed.PairingId));
        Assert.Equal(qr.Secret.Secret, parsed.Secret.Secret);

        Assert.Equal(5080, PairingQr.Parse((qr with { Server = new Uri("http://127.0.0.1:5080/") }).ToUri()).Server.Port);
        Assert.Throws<PoolSyncCryptoException>(() => PairingQr.Parse((qr with { Server = new Uri("http://sync.example/") }).ToUri()));
        Assert.Throws<PoolSyncCryptoException>(() => PairingQr.Parse((qr with { Server = new Uri("https://evil@sync.example/") }).ToUri()));
    }
}
