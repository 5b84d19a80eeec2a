/*
 * Converts between chat payloads and display text. Encode(string) builds a dictionary with name,
 * category and message keys for typed chat. Encode(NotificationData) builds a three-string array
 * of sender name, category and one value for game events. Decode accepts either form, or a bare
 * string, and fills localized format strings to build the line shown, returning null when it
 * cannot. Sender names travel as the nick alone or as nick_clanTag; MakeEncodedName joins them and
 * MakeDisplayName splits them again.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALBEVEL
{
    static public class ChatHelper
    {
        const string CategoryChallenge      = "challenge";
        const string CategoryAchievement    = "achievement";
        const string CategoryGacha          = "gacha";
        const string CategoryRank           = "rank";
        const string CategoryLevel          = "level";
        const string CategoryPurchase       = "purchase";
        const string CategoryBetWon         = "betWon";
        const string CategoryUserChat       = "userChat";
        /// <summary>
        /// Put in place of each tag that RegexHelper.ReplaceTags finds when tags are not permitted.
        /// </summary>
        const string TagReplacement = "<>";

        /// <summary>
        /// Keys of the user-chat dictionary; Decode reads the same keys back.
        /// </summary>
        const string KeyName = "name";
        const string KeyCategory = "cat";
        const string KeyMessage = "msg";

        #region Internal functions

        static string GetText(string key)
        {
            return TextBible.instance.GetText("general_text", key);
        }

        static string MakeEncodedName()
        {
            // Nick and clan tag are joined with an underscore only when the player is in a clan,
            // so nick "Ace" with tag "XYZ" gives "Ace_XYZ".
            var persona = PlayerProfile.instance;
            return persona.inClan ? string.Format("{0}_{1}", persona.nick, persona.clanTagRaw) : persona.nick;
        }
            
        static string MakeDisplayName(string encodedName)
        {
            // With an underscore, parts[1] (the clan tag) and parts[0] (the nick) become {0} and
            // {1} of PLAYER_CLAN_NAME_COMBINED, and pieces past the second are ignored. Without
            // one, the name is returned as is.
            var parts = encodedName.Split('_');
            if (1 < parts.Length)
            {
                return string.Format(GetText("PLAYER_CLAN_NAME_COMBINED"), parts[1], parts[0]);
            }
            return parts[0];
        }
        #endregion

        #region API

        /// <summary>
        /// Encodes the raw text into an object that can be sent to the chat server, and other clients can decode.
        /// </summary>
        /// <returns>The encoded object.</returns>
        /// <param name="msg">Message to encode</param>
        /// <param name="validationFont">Validation font to compare characters to.</param>
        /// <param name="invalidChatCharacter">Invalid chat character to replace any missing characters with.</param>
        static public object Encode(string msg, Font validationFont, char invalidChatCharacter, bool permitTags = false)
        {
            var chatMessage = new Dictionary<string, object>();

            // A null, empty or all-whitespace message yields null. The length is checked again
            // after tag replacement.
            if (!string.IsNullOrEmpty(msg))
            {
                msg = msg.Trim();
                if (0 < msg.Length)
                {
                    // scan for characters that would appear as boxes.
                    int numInvalidChars = 0;
                    for (int i = 0; i < msg.Length; ++i)
                    {
                        char character = msg[i];
                        // Replace swaps every copy of the missing character at once, so by the
                        // time the loop reaches later positions they already hold
                        // invalidChatCharacter.
                        if (!validationFont.HasCharacter(character))
                        {
                            msg = msg.Replace(character, invalidChatCharacter);
                            ++numInvalidChars;
                        }
                    }
                    if (!permitTags)
                    {
                        msg = RegexHelper.ReplaceTags(msg, TagReplacement);
                    }
                    if (0 < msg.Length)
                    {
                        chatMessage.Add(KeyName, MakeEncodedName());
                        chatMessage.Add(KeyCategory, CategoryUserChat);
                        chatMessage.Add(KeyMessage, msg);
                    }
                }
            }
            return 0 < chatMessage.Count ? chatMessage : null;
        }

        static public object Encode(NotificationData data)
        {
            // Each recognised type gives [encoded name, category, value]. The value is
            // data.Message for a completed challenge and data.ID for all the others. Any other
            // type returns null instead of an array.
            var message = new List<string>(3);
            message.Add(MakeEncodedName());
            switch(data.Type)
            {
                case NotificationTypes.AchievementUnlocked:
                    message.Add(CategoryAchievement);
                    message.Add(data.ID);
                    break;
                case NotificationTypes.ChallengeComplete:
                    message.Add(CategoryChallenge);
                    message.Add(data.Message);
                    break;
                case NotificationTypes.RankChange:
                    message.Add(CategoryRank);
                    message.Add(data.ID);
                    break;
                case NotificationTypes.LevelChange:
                    message.Add(CategoryLevel);
                    message.Add(data.ID);
                    break;
                case NotificationTypes.GachaWin:
                    message.Add(CategoryGacha);
                    message.Add(data.ID);
                    break;
                case NotificationTypes.Purchase:
                    message.Add(CategoryPurchase);
                    message.Add(data.ID);
                    break;
                case NotificationTypes.BetWon:
                    message.Add(CategoryBetWon);
                    message.Add(data.ID);
                    break;
                default:
                    message = null;
                    break;
            }
            return message?.ToArray();
        }

        static public string Decode(ChatUser user, object message)
        {
            string outString = null;
            string strings;
            #region Nominal Chat

            // message must not be null, since its runtime type picks the branch. Each format takes
            // the sender as {0} and the payload as {1}. A bare string is labelled with the raw
            // user.userID, while array and dictionary payloads use the name carried inside them.
            var tt = message.GetType();
            if (typeof(string) == tt)
            {
                strings = GetText("CHAT_USER_MESSAGE");
                outString = string.Format(strings, user.userID, message);
            }

            #endregion
            #region Notification Chat

            else if (typeof(string[]) == tt)
            {
                var sArray = message as string[];
                // Arrays with fewer than three entries, or with no sender, are logged and give
                // null.
                if (sArray.Length < 3 || null == sArray[0])
                {
                    Brameren.Debug.LogErrorf("Unexpected notification length: {0}", sArray.Length);
                    return outString;
                }
                var userString = MakeDisplayName(sArray[0]);
                var categoryString = sArray[1];
                switch (categoryString)
                {
                    case CategoryUserChat:
                        strings = GetText("CHAT_USER_MESSAGE");
                        outString = string.Format(strings, userString, sArray[2]);
                        break;
                    case CategoryChallenge:
                        strings = GetText("CHAT_CHALLENGE_COMPLETE");
                        var outStringRef = sArray[2];
                        outString = string.Format(strings, userString, outStringRef);
                        break;
                    case CategoryAchievement:
                        strings = GetText("CHAT_ACHIEVEMENT_UNLOCKED");
                        var achieveArray = sArray[2];
                        var achievement = Constants.FindAchievement(achieveArray);
                        // An unknown achievement id is shown as the raw id instead of a
                        // description.
                        outString = string.Format(strings, userString, achievement == null ? achieveArray : achievement.description);
                        break;

                    case CategoryGacha:
                        strings = GetText("CHAT_GACHA_WIN");
                        var gachaString = sArray[2];
                        var commodity = Constants.FetchCommodity(gachaString);
                        // An unknown commodity leaves the result null.
                        if (null != commodity)
                        {
                            outString = string.Format(strings, userString, commodity.humanReadableID);
                        }
                        break;
                    case CategoryRank:
                        strings = GetText("CHAT_RANK_CHANGE");
                        var rankString = sArray[2];
                        outString = string.Format(strings, userString, rankString);
                        break;
                    case CategoryLevel:
                        strings = GetText("CHAT_LEVEL_CHANGE");
                        var levelString = sArray[2];
                        outString = string.Format(strings, userString, levelString);
                        break;
                    case CategoryPurchase:
                        strings = GetText("CHAT_PURCHASE");
                        var purchaseCommodity = Constants.FetchCommodity(sArray[2]);
                        if (null != purchaseCommodity)
                        {
                            var commodityString = purchaseCommodity.humanReadableID;
                            outString = string.Format(strings, userString, commodityString);
                        }
                        break;
                    case CategoryBetWon:
                        strings = GetText("CHAT_BET_WON");
                        // The bet value is a key into bookie_text, not display text.
                        var coachString = TextBible.instance.GetText("bookie_text", sArray[2]);
                        outString = string.Format(strings, userString, coachString);
                        break;
                }
            }
            #endregion
            #region JSON Coded Chat

            else if (typeof(Dictionary<string, object>) == tt)
            {
                var dictionary = message as Dictionary<string, object>;
                if (null != dictionary)
                {
                    object value;
                    // A dictionary without a cat key gives null without logging; a non-string
                    // category is logged.
                    if (dictionary.TryGetValue(KeyCategory, out value))
                    {
                        var category = value as string;
                        if (null == category)
                        {
                            Brameren.Debug.LogErrorf("Unexpected category type: {0}", value == null ? "null" : value.GetType().ToString());
                            return outString;
                        }
                        switch (category)
                        {
                            // User chat is the only category defined for dictionaries. A missing
                            // name is logged and gives null. A missing msg still formats, with {1}
                            // empty.
                            case CategoryUserChat:
                                string encodedName = null;
                                string messageString = null;
                                if (dictionary.TryGetValue(KeyName, out value))
                                {
                                    encodedName = value as string;
                                }
                                if (dictionary.TryGetValue(KeyMessage, out value))
                                {
                                    messageString = value as string;
                                }
                                if (!string.IsNullOrEmpty(encodedName))
                                {
                                    var nameString = MakeDisplayName(encodedName);
                                    strings = GetText("CHAT_USER_MESSAGE");
                                    outString = string.Format(strings, nameString, messageString);
                                }
                                else
                                {
                                    Brameren.Debug.LogError("User chat contains no name");
                                }
                                break;
                            default:
                                Brameren.Debug.LogErrorf("Unrecognised message category: '{0}'", category);
                                break;
                        }
                    }
                }
            }
            #endregion

            // Friends are matched by the sender id parsed as an int, not by the name inside the
            // payload. A matching line is prefixed with CHAT_FRIEND_MARKER.
            if (PlayerProfile.instance.FriendsListDictionary != null)
            {
                int id;
                if (int.TryParse(user.userID, out id) && PlayerProfile.instance.FriendsListDictionary.ContainsKey(id))
                {
                    outString = GetText("CHAT_FRIEND_MARKER") + outString;
                }
            }
            return outString;
        }

        #endregion
    }
}
