/*
 * Converts a parsed clan record into a CachedClan. The record is a flat list of ParseNode items in
 * which each Let node holds a key and the node after it holds that key's value. A first pass reads
 * the top-level keys and locates the nested profile list. A second pass reads name, leader,
 * description, min_level and tag from that list. Every field except tag starts as an empty string
 * or zero, so keys that are absent still leave a defined value.
 */
using System.Collections.Generic;

using Brameren;

public class ClanUtil
{
    public static CachedClan ParseClan(ParseNode clan)
    {
        var parsedData = new CachedClan();
        parsedData.clanID = string.Empty;
        parsedData.numMembers = 0;
        parsedData.name = string.Empty;
        parsedData.leader = string.Empty;
        parsedData.description = string.Empty;
        parsedData.minLevel = 0;
        parsedData.creationDate = 0;

        IList<ParseNode> subNode = null;

        // clan.value must be a node list, or reading its Count throws.
        IList<ParseNode> nodes = clan.value as IList<ParseNode>;

        int parentNodeCount = nodes.Count;
        for (int index = 0; index < parentNodeCount; ++index)
        {
            ParseNode parentNode = nodes[index];

            if (parentNode.token == ParseToken.Let)
            {
                string itemKey = parentNode.value as string;

                switch (itemKey)
                {
                    case "profile":
                    {
                        // The profile value is itself a list whose second element holds the actual
                        // field list. If "profile" appears more than once, only the last one found
                        // is kept.
                        var subRootNode = nodes[index + 1];
                        subNode = subRootNode.value as IList<ParseNode>;

                        var otherSubRootNode = subNode[1];
                        subNode = otherSubRootNode.value as IList<ParseNode>;

                        break;
                    }
                    case "clanID":
                    {
                        parsedData.clanID = nodes[index + 1].value as string;
                        break;
                    }
                    case "numMembers":
                    {
                        string value = nodes[index + 1].value as string;
                        // int.Parse throws on text that is not an integer, which aborts the whole
                        // parse.
                        parsedData.numMembers = int.Parse(value);
                        break;
                    }
                    case "date":
                    {
                        string value = nodes[index + 1].value as string;
                        parsedData.creationDate = long.Parse(value);
                        break;
                    }
                    default:
                        break;
                }

                // Skips the value node so it is never examined as a key.
                index += 1;
            }
        }

        // Parse and override clan profile data
        int subNodeCount = subNode != null ? subNode.Count : 0;
        for (int index = 0; index < subNodeCount; ++index)
        {
            ParseNode parentNode = subNode[index];

            if (parentNode.token == ParseToken.Let)
            {
                string itemKey = parentNode.value as string;
                // The value is read before the switch, so every Let key, even an unknown one,
                // needs a node after it.
                object itemValue = subNode[index + 1].value;

                switch (itemKey)
                {
                    case "name":
                    {
                        parsedData.name = itemValue.ToString();
                        break;
                    }
                    case "leader":
                    {
                        parsedData.leader = itemValue.ToString();
                        break;
                    }
                    case "description":
                    {
                        parsedData.description = itemValue.ToString();
                        break;
                    }
                    case "min_level":
                    {
                        // The value is parsed from its string form, so "10" becomes 10.
                        parsedData.minLevel = int.Parse(itemValue.ToString());
                        break;
                    }
                    case "tag":
                    {
                        parsedData.tag = itemValue.ToString();
                        break;
                    }

                    default:
                        break;
                }

                index += 1;
            }
        }

        return parsedData;
    }
}
