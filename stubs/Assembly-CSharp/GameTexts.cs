// Stand-in for the game's string table (LocalizationStringResource): not the real game. Its rows are the stand-in's own
// names (gear, skills, enemies, stages), each under its key and in the game's five languages in the table's order:
// Korean, English, Japanese, Chinese (Simplified), Chinese (Traditional); the words are the stand-in's own. The game's
// texts by key (Localization) are its rows in the game's language.
using System;
using System.Collections.Generic;
using System.Linq;
using GameResources;
using UnityEngine;

namespace StandIn
{
    public static class GameTexts
    {
        private static readonly string[][] Names =
        {
            new[] { "skull/Skull/name", "스컬", "Skull", "スカル", "骷髅", "骷髏" },
            new[] { "skull/Swordsman/name", "검사", "Swordsman", "剣士", "剑士", "劍士" },
            new[] { "skull/Mage/name", "마법사", "Mage", "魔法使い", "法师", "法師" },
            new[] { "item/Whetstone/name", "숫돌", "Whetstone", "砥石", "磨刀石", "磨刀石" },
            new[] { "item/BoneRing/name", "뼈 반지", "Bone Ring", "骨の指輪", "骨戒指", "骨戒指" },
            new[] { "item/OldCrown/name", "낡은 왕관", "Old Crown", "古い王冠", "旧王冠", "舊王冠" },
            new[] { "item/GodsHorn/name", "신의 뿔", "Gods Horn", "神の角", "神之角", "神之角" },
            new[] { "quintessence/Wisp/name", "위습", "Wisp", "ウィスプ", "鬼火", "鬼火" },
            new[] { "quintessence/Golem/name", "골렘", "Golem", "ゴーレム", "魔像", "魔像" },
            new[] { "skill/PoisonShot/name", "독 사격", "Poison Shot", "ポイズンショット", "毒射击", "毒射擊" },
            new[] { "enemy/Soldier/name", "병사", "Soldier", "兵士", "士兵", "士兵" },
            new[] { "enemy/Yggdrasil/name", "이그드라실", "Yggdrasil", "ユグドラシル", "世界树", "世界樹" },
            new[] { "enemy/Archmage/name", "대마법사", "Archmage", "大魔法使い", "大法师", "大法師" },
        };

        /// <summary>The table's languages, as the game's setting names them.</summary>
        private static readonly string[] Languages = { "Korean", "English", "Japanese", "Chinese (Simplified)", "Chinese (Traditional)" };

        private static Dictionary<string, string[]> _keyed;

        /// <summary>Each row's key and texts: the names, then the name of each run chapter's stage ("Chapter1 stage 1").</summary>
        private static IEnumerable<(string Key, string[] Texts)> Rows()
        {
            foreach (string[] row in Names) yield return (row[0], row[1..]);
            for (int chapter = 1; chapter <= 5; chapter++)
                foreach (bool hard in new[] { false, true })
                    yield return ("map/" + (hard ? "Hardmode" : "") + "Chapter" + chapter + "/0", new[]
                    {
                        (hard ? "하드모드 " : "") + "챕터" + chapter + " 스테이지 1",
                        (hard ? "Hardmode" : "") + "Chapter" + chapter + " stage 1",
                        (hard ? "ハードモード " : "") + "チャプター" + chapter + " ステージ1",
                        (hard ? "困难模式 " : "") + "第" + chapter + "章 第1关",
                        (hard ? "困難模式 " : "") + "第" + chapter + "章 第1關",
                    });
        }

        /// <summary>The table: one text per language in each row.</summary>
        public static LocalizationStringResource Table()
        {
            LocalizationStringResource table = ScriptableObject.CreateInstance<LocalizationStringResource>();
            foreach (var row in Rows()) table.stringsByLanguage.Add(new LocalizationStringResource.Strings { strings = row.Texts });
            return table;
        }

        /// <summary>A key's text in the game's language (English in a language the table has no column for).</summary>
        public static bool TryGet(string key, out string text)
        {
            _keyed ??= Rows().ToDictionary(row => row.Key, row => row.Texts);
            int column = Array.IndexOf(Languages, Data.GameData.Settings.language);
            text = _keyed.TryGetValue(key, out string[] texts) ? texts[column < 0 ? 1 : column] : null;
            return text != null;
        }
    }
}
