// Stand-in for Google Play Games (GooglePlayGames): sign-in as a local player, reported scores kept in memory, the
// leaderboard "UI" recorded for the host to print. Only a test's own call makes sign-in fail.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames.BasicApi
{
    public class PlayGamesClientConfiguration
    {
        public class Builder
        {
            public PlayGamesClientConfiguration Build() => new PlayGamesClientConfiguration();
        }
    }
}

namespace GooglePlayGames
{
    public class PlayGamesPlatform : ISocialPlatform, ILocalUser
    {
        public static PlayGamesPlatform Instance { get; private set; }
        static bool signInFails;

        public readonly Dictionary<string, long> scores = new Dictionary<string, long>();
        bool authenticated;

        public static void MakeSignInFailForTest() => signInFails = true;

        internal static void Reset()
        {
            Instance = null;
            signInFails = false;
        }

        public static void InitializeInstance(BasicApi.PlayGamesClientConfiguration configuration) => Instance = new PlayGamesPlatform();

        public static PlayGamesPlatform Activate()
        {
            Social.Active = Instance;
            return Instance;
        }

        public ILocalUser localUser => this;

        public void Authenticate(Action<bool> callback)
        {
            authenticated = !signInFails;
            Stubs.Recorder.Record(authenticated ? "Play Games: signed in" : "Play Games: sign-in failed");
            callback(authenticated);
        }

        public void ReportScore(long score, string board, Action<bool> callback)
        {
            if (authenticated) scores[board] = score;
            callback(authenticated);
        }

        public void ShowLeaderboardUI(string board)
            => Stubs.Recorder.Record("leaderboard " + board + ": " + (scores.TryGetValue(board, out long s) ? s.ToString() : "no score"));
    }
}
