// Stand-in for the game's string table (LocalizationStringResource): not the real game. Its rows are the stand-in's own
// names (gear, enemies, stages), each in the game's five languages in the table's order: Korean, English, Japanese,
// Chinese (Simplified), Chinese (Traditional); the words are the stand-in's own.
using GameResources;
using UnityEngine;

namespace StandIn
{
    public static class GameTexts
    {
        private static readonly string[][] Names =
        {
            new[] { "스컬", "Skull", "スカル", "骷髅", "骷髏" },
            new[] { "검사", "Swordsman", "剣士", "剑士", "劍士" },
            new[] { "마법사", "Mage", "魔法使い", "法师", "法師" },
            new[] { "숫돌", "Whetstone", "砥石", "磨刀石", "磨刀石" },
            new[] { "뼈 반지", "Bone Ring", "骨の指輪", "骨戒指", "骨戒指" },
            new[] { "낡은 왕관", "Old Crown", "古い王冠", "旧王冠", "舊王冠" },
            new[] { "신의 뿔", "Gods Horn", "神の角", "神之角", "神之角" },
            new[] { "위습", "Wisp", "ウィスプ", "鬼火", "鬼火" },
            new[] { "골렘", "Golem", "ゴーレム", "魔像", "魔像" },
            new[] { "병사", "Soldier", "兵士", "士兵", "士兵" },
            new[] { "이그드라실", "Yggdrasil", "ユグドラシル", "世界树", "世界樹" },
            new[] { "대마법사", "Archmage", "大魔法使い", "大法师", "大法師" },
        };

        /// <summary>The table: the names, then the name of each run chapter's stage ("Chapter1 stage 1").</summary>
        public static LocalizationStringResource Table()
        {
            LocalizationStringResource table = ScriptableObject.CreateInstance<LocalizationStringResource>();
            foreach (string[] row in Names) table.stringsByLanguage.Add(new LocalizationStringResource.Strings { strings = row });
            for (int chapter = 1; chapter <= 5; chapter++)
                foreach (bool hard in new[] { false, true })
                    table.stringsByLanguage.Add(new LocalizationStringResource.Strings
                    {
                        strings = new[]
                        {
                            (hard ? "하드모드 " : "") + "챕터" + chapter + " 스테이지 1",
                            (hard ? "Hardmode" : "") + "Chapter" + chapter + " stage 1",
                            (hard ? "ハードモード " : "") + "チャプター" + chapter + " ステージ1",
                            (hard ? "困难模式 " : "") + "第" + chapter + "章 第1关",
                            (hard ? "困難模式 " : "") + "第" + chapter + "章 第1關",
                        },
                    });
            return table;
        }
    }
}
