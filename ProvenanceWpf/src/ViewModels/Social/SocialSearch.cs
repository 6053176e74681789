/*
 * Runs a friend search and shows its results, sends a friend request from a chosen result, and
 * answers friend requests that arrive. Run, SendRequest and AnswerRequest check their input,
 * record what they started in a PerLogin object, and hand the work to SocialRequests. Apply is fed
 * each snapshot and settles whatever is out. Each kind of work has its own HookJobWatch, and a
 * watch's outcome turns into rows, a status line or a note. Reset swaps in a fresh PerLogin so one
 * login's pending work is never settled against another's. Requests and answers also hold the
 * shared edit lock through _social.BeginEdit and EditBusy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Provenance.Common.Hook;
using Provenance.Common.Social;
using Provenance.Wpf.Services;
using Provenance.Wpf.ViewModels.Shared;
using Serilog;

namespace Provenance.Wpf.ViewModels.Social;

/// <summary>The find-a-friend page: a search, the list it gives back, and the request a result sends.</summary>
public sealed partial class SocialSearch : ObservableObject
{
    /// <summary>One result line, ready to show.</summary>
    public sealed record SearchHitItem(
        int Index,
        string Name,
        System.Windows.Media.ImageSource? Avatar,
        bool IsFriend,
        string Key,
        bool RequestSent = false,
        bool IsMe = false)
    {
        /// <summary>True for a character result, where World applies.</summary>
        public bool IsCharacter { get; init; }

        /// <summary>The world name PlayOnline gave. Empty when it gave none.</summary>
        public string World { get; init; } = "";

        /// <summary>
        /// A character with a known world gets the first item of PlayingText.For as its label.
        /// Every other row, including a character with an empty World, shows the bare Name.
        /// </summary>
        public string Label =>
            IsCharacter && World.Length > 0 ? PlayingText.For(Name, World, null).Item1 : Name;

        /// <summary>
        /// The checks run in order, so the first true flag wins. A row that is both IsMe and
        /// IsFriend reads "This is you". "World not shown" appears only for a character row with no
        /// world and none of the other flags.
        /// </summary>
        public string Note => IsMe ? "This is you"
            : IsFriend ? "Already on your friend list"
            : RequestSent ? "Friend request sent"
            : IsCharacter && World.Length == 0 ? "World not shown"
            : "";
    }

    /// <summary>
    /// Used only in ApplySearchState. When the snapshot's Total is above this, Total is reported
    /// instead of the number of rows shown.
    /// </summary>
    private const int SearchPage = 100;
    /// <summary>
    /// Shown when the snapshot flags too many results. Hits was already cleared by Run, so the list
    /// stays empty.
    /// </summary>
    private const string TooManyResults = "Too many results. Please narrow your search.";

    private readonly SocialViewModel _social;
    /// <summary>
    /// Not readonly because Reset replaces it whole. Pending watches and recorded names from the
    /// old login are dropped rather than forgotten one by one.
    /// </summary>
    private PerLogin _login = new();

    public SocialSearch(SocialViewModel social)
    {
        _social = social;
    }

    /// <summary>True while a search is out.</summary>
    [ObservableProperty]
    private bool _busy;

    /// <summary>Which kind of search the box runs.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ByHandle), nameof(ByHid), nameof(ByCharacter),
        nameof(Hint), nameof(Intro), nameof(MaxLength))]
    private FriendSearchKind _kind;

    /// <summary>The trimmed results. A result's row number is its position in this list, so it's one
    /// list with its index rather than a list and a parallel index list.</summary>
    public ObservableCollection<SearchHitItem> Hits { get; } = [];

    /// <summary>The page's one status line.</summary>
    public StatusLine Note { get; } = new();

    /// <summary>
    /// These setters act only on true, which suits radio buttons: unchecking one never changes
    /// Kind. The attribute on _kind raises change events for all three.
    /// </summary>
    public bool ByHandle { get => Kind == FriendSearchKind.Handle; set { if (value) Kind = FriendSearchKind.Handle; } }
    public bool ByHid { get => Kind == FriendSearchKind.Hid; set { if (value) Kind = FriendSearchKind.Hid; } }
    public bool ByCharacter { get => Kind == FriendSearchKind.Character; set { if (value) Kind = FriendSearchKind.Character; } }

    public string Hint => Kind switch
    {
        FriendSearchKind.Hid => "H-ID, like 00-1234567",
        FriendSearchKind.Character => "Character name",
        _ => "Handle name",
    };

    public string Intro => Kind switch
    {
        FriendSearchKind.Hid => "Search PlayOnline for a handle by its H-ID. Every handle has its own, shown in its profile.",
        FriendSearchKind.Character => "Search for a FINAL FANTASY XI character by name. The same name can be on more than one world, so check the world.",
        _ => "Search PlayOnline for a handle name. Many people can share one name, so check the picture.",
    };

    /// <summary>
    /// Twenty characters for an H-ID and fifteen for names, the same limits that Run's failure
    /// messages give.
    /// </summary>
    public int MaxLength => Kind == FriendSearchKind.Hid ? 20 : 15;

    /// <summary>Switching the kind of search drops the results of the last one, unless one is running.</summary>
    partial void OnKindChanged(FriendSearchKind value)
    {
        // While a search is out its rows and "Searching" note are left alone. The search records
        // its own kind in _login, so its results still render with the kind it ran under.
        if (Busy) return;
        Hits.Clear();
        Note.Clear();
    }

    /// <summary>A send is out, so leaving the page loses nothing Provenance keeps.</summary>
    internal bool Writing => _login.Answer.Running || _login.Request.Running;

    /// <summary>A new login's worth of state, for SocialController.Reset.</summary>
    internal void Reset()
    {
        // Busy, Hits and Note live outside PerLogin, so they are cleared here by hand.
        _login = new PerLogin();
        Busy = false;
        Note.Clear();
        Hits.Clear();
    }

    public void Run(string text)
    {
        // Kind is read once into byHandle, so a change to Kind during this method can't split the
        // checks from the send.
        var query = text.Trim();
        var byHandle = Kind;
        // A busy, logged-out or Pid-less state returns silently, with no status message.
        if (Busy || !_social.LoggedIn || _social.Session.Pid is not { } pid) return;
        // Any friend-list tip blocks searching, and the tip's own text becomes the failure.
        if (_social.FriendListTip is { } whyNot) { Note.Fail(whyNot); return; }
        if (!FriendSearch.Ok(byHandle, query))
        {
            Note.Fail(byHandle switch
            {
                FriendSearchKind.Hid => "Type an H-ID in numbers, like 00-1234567.",
                FriendSearchKind.Character => "Type a character name of up to 15 English letters, with no spaces, numbers or symbols.",
                _ => "Type a handle name of up to 15 English letters, numbers or symbols.",
            });
            return;
        }
        // This check runs after FriendSearch.Ok and only for handle searches. Character and H-ID
        // queries never reach it.
        if (byHandle == FriendSearchKind.Handle && query.Contains('\''))
        {
            Note.Fail("Provenance can't search for handle names with an apostrophe (') in them.");
            return;
        }

        // The watch starts before the send, and the kind and text are recorded, so that Apply can
        // match the job and word its rows. Begin returns the token that travels with the request.
        var sev = _login.Search.Begin(HookLimits.Search, _social.Now);
        _login.SearchedKind = byHandle;
        _login.SearchedValue = query;
        Hits.Clear();
        Busy = true;
        Note.Show("Searching PlayOnline...");
        // If the request never leaves, the watch is forgotten at once, so Running is false and
        // Writing and Cancel see nothing pending.
        if (!SocialRequests.Search(pid, sev, byHandle, query))
        {
            _login.Search.Forget();
            Busy = false;
            Note.Fail("Provenance couldn't send the request to PlayOnline. Try again.");
        }
    }

    /// <summary>Clears the results and the status line.</summary>
    public void ClearResults()
    {
        // A changed answer's on its way, so the rows stay until it arrives.
        if (Writing) return;
        // Returning early on Writing keeps rows visible while a request or answer is out. The
        // success path of a request marks its row afterwards.
        Hits.Clear();
        Note.Clear();
    }

    public void Cancel()
    {
        // Only a running search can be cancelled. DiscardRequest comes before Forget so the
        // pending job is dropped while the token is still held.
        if (!_login.Search.Running) return;
        _social.DiscardRequest("search");
        _login.Search.Forget();
        Busy = false;
        Note.Clear();
        Hits.Clear();
    }

    /// <summary>True for a row whose Request button is usable.</summary>
    public bool CanRequest(SearchHitItem? hit) => HitProblem(hit) is null;

    /// <summary>Why a row can't be requested, or null.</summary>
    public string? RequestProblem(SearchHitItem? hit) => HitProblem(hit) ?? RequestBlocked;

    /// <summary>Why a row is unusable.</summary>
    private string? HitProblem(SearchHitItem? hit) =>
        hit is null ? Kind == FriendSearchKind.Character ? "Choose a character from the list first." : "Choose a handle from the list first."
        : hit.IsMe ? "That's one of your own handles. You can't add yourself as a friend."
        : hit.IsFriend ? HookFailures.Friends.AlreadyFriend(hit.Name)
        : hit.RequestSent ? $"You've already sent {hit.Name} a friend request."
        : null;

    /// <summary>Why a request can't start, before any row does. Null when one could.</summary>
    internal string? RequestBlocked => !_social.CanEdit
        ? _social.FriendListTip ?? (_social.EditBusy ? "Wait for your last change to finish first." : "Log in to send friend requests.")
        : null;

    /// <summary>What the request says.</summary>
    private string FriendRequestSubject() => _social.Viewer.Text(18121, "Let's be friends!");

    /// <summary>
    /// The confirmation adds the handle clause only for character rows, the same wording the
    /// success note uses later. A declined dialog sends nothing.
    /// </summary>
    public void AskSendRequest(SearchHitItem hit)
    {
        if (!_social.Dialogs.Confirm("Send friend request",
                $"Send \"{FriendRequestSubject()}\" to {hit.Name}? They'll show on your list" +
                $"{(hit.IsCharacter ? $" under their PlayOnline handle," : "")} " +
                $"as \"Friend request sent\" until they accept.", "SEND", ConfirmStyle.Normal))
            return;
        SendRequest(hit);
    }

    public void SendRequest(SearchHitItem hit)
    {
        // A self row is the only case that explains itself here. Friend rows, already-requested
        // rows and a request already in flight return silently, as the row's button is expected to
        // be disabled.
        if (hit.IsMe) { Note.Fail("You can't add yourself as a friend."); return; }
        if (hit.IsFriend || hit.RequestSent || _login.Request.Running) return;
        // BeginEdit supplies the pid and a guard token. When it refuses, nothing is recorded and
        // the method returns without a message.
        if (!_social.BeginEdit(out var pid, out var guard, followSend: true)) return;

        // Name, key and kind are kept so the settle step can name the person and mark the matching
        // row once the snapshot reports the outcome.
        _login.Request.Begin(guard, HookLimits.FriendRequest, _social.Now);
        _login.RequestName = hit.Name;
        _login.RequestKey = hit.Key;
        _login.RequestCharacter = hit.IsCharacter;
        Note.Show($"Sending a friend request to {hit.Name}...");

        // hit.Index is the row number from the search that produced the row. A later search can
        // change what that index points at, which is why "no such result" asks the user to search
        // again.
        if (!SocialRequests.SendFriendRequest(pid, guard, hit.Index, hit.Key,
                FriendRequestSubject(), _social.Viewer.Text(18150, "Would you like to be friends?")))
        {
            // EditBusy is cleared here directly because no snapshot will ever settle this watch.
            _login.Request.Forget();
            _social.EditBusy = false;
            Note.Fail("Provenance couldn't send the request to PlayOnline. Try again.");
        }
    }

    public void AnswerRequest(FriendItem f, RequestAnswer answer)
    {
        // Only request rows can be answered, and any other row is ignored silently.
        if (!f.IsRequest) return;

        // You can't accept a request you sent from one of your own handles, but you can throw it away.
        if (f.IsMe && answer != RequestAnswer.Decline)
        {
            // Declining a request from one of your own handles is allowed. Accepting or ignoring
            // one fails here, before the edit lock is taken.
            _social.EditNote.Fail("That request is from one of your own handles. You can only decline it.");
            return;
        }

        // Acceptance is refused if the item itself says the sender is ignored, or if its key
        // matches a blocked entry. An empty key skips the blocked-list lookup.
        if (answer == RequestAnswer.Accept
            && (f.SenderIgnored || (f.Key.Length > 0 && _social.Blocked.Any(x => x.Key == f.Key))))
        {
            Log.Information("A friend request wasn't accepted, the sender is on the ignore list");
            _social.EditNote.Fail(_social.Viewer.Text(15318,
                "You can't accept a request from someone on your ignore list."));
            return;
        }

        // Only entries with IsFriend count toward the 200-friend cap, so pending request rows in
        // Friends don't fill it.
        if (answer == RequestAnswer.Accept
            && _social.Friends.Count(x => x.IsFriend) >= 200)
        {
            _social.EditNote.Fail("Your friend list is full (200 friends).");
            return;
        }

        // Ignoring someone already blocked would change nothing, so it is refused when the key
        // matches a blocked entry.
        if (answer == RequestAnswer.Ignore && f.Key.Length > 0
            && _social.Blocked.Any(x => x.Key == f.Key))
        {
            _social.EditNote.Fail($"{f.Name} is already on your ignore list.");
            return;
        }
        // Every local check runs before BeginEdit, so a refused answer never takes the edit lock.
        if (!_social.BeginEdit(out var pid, out var guard, followSend: true)) return;

        // AnswerFor keeps the whole item, because the settle step needs its RequestMid, Name and
        // Key after the list may have changed.
        _login.Answer.Begin(guard, HookLimits.Answer, _social.Now);
        _login.AnswerFor = f;
        _login.AnswerKind = answer;
        // _social is told about the RequestMid before the send. On an immediate send failure it
        // gets AnswerFailed for the same id.
        _social.AnswerStarted(f.RequestMid);

        var verb = answer == RequestAnswer.Accept
            ? _social.Viewer.Text(18128, "Friend registration accepted")
            : _social.Viewer.Text(18129, "Friend registration declined");
        // The verb text goes with the answer for both Decline and Ignore, because only Accept
        // picks the accepted wording.
        if (!SocialRequests.AnswerRequest(pid, answer, guard, f.RequestMid, verb))
        {
            _login.Answer.Forget();
            _login.AnswerFor = null;
            _social.AnswerFailed(f.RequestMid);
            // On this path EditBusy is not cleared here. The lock is left to WriteOrFail with a
            // false result.
            _social.WriteOrFail(false);
        }
    }

    /// <summary>Settles the answer, the search and the friend request that are out, from the latest
    /// snapshot.</summary>
    internal void Apply(PolSocialSnapshot snap)
    {
        // Answers are settled first, then the search and the friend request, from the same
        // snapshot.
        ApplyAnswerState(snap);
        ApplySearchState(snap);
    }

    private void ApplyAnswerState(PolSocialSnapshot snap)
    {
        // Both the watch and the remembered item are needed, and the item is bound under the name
        // guard for use below.
        if (!_login.Answer.Running || _login.AnswerFor is not { } guard) return;

        // Settle returns null while the job is pending. Otherwise it returns "sent" on success, or
        // a "timeout" or "failed:" string that the code below matches.
        var end = _login.Answer.Settle(snap.SendStateFor(_login.Answer.Token), "sent", _social.Now);
        if (end is null) return;

        // The item and the edit lock are released before branching, so every outcome, good or bad,
        // frees them.
        _login.AnswerFor = null;
        _social.EditBusy = false;
        if (end == "sent")
        {
            // The answer kind is logged but not the person, and the chat note below carries the
            // name and key.
            Log.Information("A friend request was answered ({Answer})", _login.AnswerKind);
            _social.Answered(guard.RequestMid, true);

            var msg = _login.AnswerKind switch
            {
                RequestAnswer.Accept => "You accepted the friend request.",
                RequestAnswer.Decline => "You declined the friend request.",
                _ => "You declined the friend request and ignored this person.",
            };
            // Chat can be null, and then the success only shows through Answered.
            _social.Chat?.AddNote(guard.Name, guard.Key, msg);
            return;
        }
        // A timeout is reported as answered-but-unconfirmed rather than failed, since the answer
        // may have got through. Every other failure calls AnswerFailed.
        if (end == "timeout") _social.Answered(guard.RequestMid, false);
        else _social.AnswerFailed(guard.RequestMid);

        Log.Warning("Answering a friend request ({Answer}) failed: {State}", _login.AnswerKind, end);
        // Any unlisted failure falls through to AnswerRejected with the reason taken out by
        // SocialRequests.FailReason.
        _social.EditNote.Fail(end switch
        {
            "timeout" => "PlayOnline didn't reply, so it's not certain your answer got through. If the request's still open, it'll show again next time you log in.",
            "failed:handle changing" => "Your handle was changing, so your answer wasn't sent. Try again.",
            "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
            "failed:ingame" => "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.",
            "failed:no handle" => "This handle does not exist anymore, so the friend request was not received.",
            "failed:no such request" => "That friend request isn't there any more.",
            "failed:self" => "That request is from one of your own handles. You can only decline it.",
            "failed:already ignored" => "That person is already on your ignore list.",
            "failed:-7188" => "Your friend list is full (200 friends).",
            "failed:no such friend" => "That person isn't on your friend list any more, so nothing was sent.",
            _ when end.StartsWith("failed:list", StringComparison.Ordinal) => "PlayOnline didn't save the friend list, so your answer wasn't sent. Try again.",
            "failed:stopped" => "PlayOnline didn't take your recent messages, so answers can't be sent until you log in again.",
            "failed:hourly limit" => "You've sent 600 messages in the last hour, so your answer wasn't sent. Try again later.",
            _ => HookFailures.Friends.AnswerRejected(SocialRequests.FailReason(end)),
        });
    }

    private void ApplySearchState(PolSocialSnapshot snap)
    {
        // WaitingTurn runs on every snapshot, even with no search out, and is given the search
        // job's token and whether the profile server is busy.
        _login.Search.WaitingTurn(snap.SearchJob.Token, snap.ProfileServerBusy, _social.Now);

        if (_login.Search.Running)
        {
            // For a search the success state is "done". A request or answer uses "sent".
            var end = _login.Search.Settle(snap.SearchJob.StateFor(_login.Search.Token), "done", _social.Now);
            if (end is not null)
            {
                // A search that timed out may still be pending, so it's discarded.
                if (end == "timeout") _social.DiscardRequest("search");

                // Busy is cleared on every ending, including a timeout and a failure.
                Busy = false;
                var asCharacter = _login.SearchedKind == FriendSearchKind.Character;
                // With TooMany set, no rows are built, even if the snapshot holds some.
                if (end == "done" && snap.Search.TooMany)
                {
                    Note.Fail(TooManyResults);
                }
                else if (end == "done")
                {
                    // The list is rebuilt from the snapshot rather than merged with earlier rows.
                    Hits.Clear();
                    foreach (var hit in snap.Search.Hits)
                    {
                        // A character hit with an empty name is shown as what was asked for.
                        var label = asCharacter && hit.Name.Length == 0
                            ? FriendSearch.InitCap(_login.SearchedValue)
                            : hit.Name;
                        // Character rows pass picture id 0 to ProfilePicture and keep their world.
                        // Handle rows get the hit's picture and an empty World.
                        Hits.Add(new SearchHitItem(hit.Index, label, _social.Avatars.ProfilePicture(
                                asCharacter ? 0 : hit.ProfilePictureId), hit.IsFriend, hit.Key,
                            IsMe: hit.IsMe)
                        { IsCharacter = asCharacter, World = asCharacter ? hit.World : "" });
                    }
                    var what = asCharacter ? "character" : "handle";
                    // With Total 250 and 100 rows the note reads "Found 250 handles. Showing 100
                    // of them." With Total 40 and 40 rows, Hits.Count is used and it reads "Found
                    // 40 handles." A Total of 100 or less never produces the "Showing" form.
                    var total = snap.Search.Total > SearchPage ? snap.Search.Total : Hits.Count;
                    Note.Show(Hits.Count == 0
                        ? _login.SearchedKind switch
                        {
                            FriendSearchKind.Hid => "PlayOnline didn't find a handle with that H-ID.",
                            FriendSearchKind.Character => "PlayOnline didn't find a FINAL FANTASY XI character with that name.",
                            _ => "PlayOnline didn't find a handle with that name.",
                        }
                        : total > Hits.Count
                            ? $"Found {total} {what}s. Showing {Hits.Count} of them."
                            : Hits.Count == 1 ? $"Found 1 {what}." : $"Found {Hits.Count} {what}s.");
                }
                else
                {
                    // Bad-input failures reuse the same wording as Run's local checks.
                    Note.Fail(end switch
                    {
                        "timeout" => "PlayOnline didn't answer the search.",
                        "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
                        "failed:ingame" => "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.",
                        "failed:bad name" => "Type a handle name of up to 15 English letters, numbers or symbols.",
                        "failed:quote" => "Provenance can't search for handle names with an apostrophe (') in them.",
                        "failed:bad hid" => "Type an H-ID in numbers, like 00-1234567.",
                        "failed:bad character" => "Type a character name of up to 15 English letters, with no spaces, numbers or symbols.",
                        "failed:no schema" => asCharacter
                            ? "Provenance couldn't read the profile layout from your PlayOnline install, so it can't search for characters."
                            : "Provenance couldn't read the profile layout from your PlayOnline install, so it can't search for handles.",
                        _ => HookFailures.Friends.SearchRejected(SocialRequests.FailReason(end)),
                    });
                }
            }
        }

        // The friend request settles on its own, after the search, and whatever the search did in
        // this snapshot.
        if (!_login.Request.Running) return;
        var reqEnd = _login.Request.Settle(snap.SendStateFor(_login.Request.Token), "sent", _social.Now);
        if (reqEnd is null) return;
        // The edit lock is released for every ending before the message is chosen.
        _social.EditBusy = false;

        if (reqEnd != "sent")
        {
            // The fallback case builds its text from HookFailures.Friends.RequestRejected and the
            // reason from SocialRequests.FailReason.
            Note.Fail(reqEnd switch
            {
                "timeout" => "PlayOnline didn't answer the friend request.",
                "failed:busy" => "PlayOnline is busy with something else. Try again in a moment.",
                "failed:ingame" => "You cannot change your friend list from Provenance whilst FINAL FANTASY XI is running.",
                "failed:already a friend" => HookFailures.Friends.AlreadyFriend(_login.RequestName),
                "failed:self" => "You can't add yourself as a friend.",
                "failed:-7181" => HookFailures.Friends.IgnoredFirst(_login.RequestName),
                "failed:-7188" or "failed:-516" => "Your friend list is full (200 friends).",
                "failed:no such result" => "Search again, then send the request.",
                "failed:no such friend" => HookFailures.Friends.FriendListChangedFor(_login.RequestName),
                "failed:stopped" => "PlayOnline didn't take your recent messages, so friend requests can't be sent until you log in again.",
                "failed:hourly limit" => "You've sent 600 messages in the last hour, so the request wasn't sent. Try again later.",
                _ when reqEnd.StartsWith("failed:list", StringComparison.Ordinal) => "PlayOnline didn't save the friend list, so your request wasn't sent. Try again.",
                _ => HookFailures.Friends.RequestRejected(SocialRequests.FailReason(reqEnd)),
            });
            return;
        }
        // The handle clause appears only when the request came from a character row, matching the
        // confirmation text.
        Note.Show($"Friend request sent to {_login.RequestName}. They'll show on your list" +
            $"{(_login.RequestCharacter ? $" under their PlayOnline handle," : "")}" +
            " as \"Friend request sent\" until they accept.");
        // Two hits can share a name, so this matches the key as well. The row stays, with its button
        // gone.
        for (var i = 0; i < Hits.Count; i++)
            if (Hits[i].Name == _login.RequestName && Hits[i].Key == _login.RequestKey)
                Hits[i] = Hits[i] with { RequestSent = true };
    }

    /// <summary>Per-login state: what was searched for, which sends are running, and who a friend request went to.</summary>
    private sealed class PerLogin
    {
        /// <summary>What kind of search ran. Picks the hit row's wording, which a character search
        /// needs because PlayOnline can give those rows no name.</summary>
        public FriendSearchKind SearchedKind;

        /// <summary>
        /// The query as typed, trimmed. Used when a character hit comes back without a name.
        /// </summary>
        public string SearchedValue = "";

        /// <summary>
        /// The name and the key together find the requested row. The name alone also goes into the
        /// success and failure messages.
        /// </summary>
        public string RequestName = "";
        public string RequestKey = "";

        /// <summary>True for a character request, so the sent message shows the handle wording.</summary>
        public bool RequestCharacter;

        /// <summary>The one answer in flight, and what was asked of it, which is how its outcome names
        /// the row it was sent for.</summary>
        public FriendItem? AnswerFor;
        /// <summary>
        /// Picks both the log entry and the chat note once the answer settles.
        /// </summary>
        public RequestAnswer AnswerKind;

        /// <summary>
        /// Three independent watches, so a search, a friend request and an answer can each be out
        /// at once. Writing looks only at the last two.
        /// </summary>
        public readonly HookJobWatch Search = new();
        public readonly HookJobWatch Request = new();
        public readonly HookJobWatch Answer = new();
    }
}
