using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DamageInsight.Describe
{
    /// <summary>
    /// Reads a gear document (ObjectGraphWriter's text through GearDoc) into a Breakdown: where
    /// in the prefab each damaging hit sits decides its section, and each object holding hits is
    /// one step of it.
    ///
    /// The section of an object comes from its name and its components' "type" fields (such as an
    /// action's type), by the document's category; the root (the gear itself) keeps the default:
    /// - weapons, characters, darks: a component with a skill key makes a "Skill" section of that
    ///   key; else "swap", "jump", "dash", "skill", "passive" and "attack"/"basic"/"combo" in
    ///   that order of precedence; a weapon's objects with none of them are "Passive";
    /// - items: "Effect"; essences: "Active";
    /// - inscriptions: "Inscription", the step being the number in the object's name (1 when
    ///   none), and "super"/"tuned" for the tuned form;
    /// - upgrades (dark abilities): "Level" keyed by the number in the object's name, else
    ///   "Passive".
    /// A prefab written in place (a projectile) belongs to the section of the object that
    /// refers to it.
    ///
    /// A hit is any object with an "attribute" field; its damage is a share of the skull's
    /// attack ("damageMultiplier"/"multiplier") or a fixed amount or range ("fixedDamage",
    /// "damage", "amount"), its repeats "count"/"hitCount"/"times".
    /// </summary>
    public static class GearAnalyzer
    {
        public static Breakdown Analyze(Node doc)
        {
            var b = new Breakdown { Name = doc.Str("name") ?? "", Category = doc.Str("category") ?? "" };
            if (doc.Raw("root") is Dictionary<string, object> root)
                new Walker(b).Object(root, Walker.Start(b.Category), false);
            return b;
        }

        /// <summary>Lower case without underscores or Unity's "m_", so "_damageMultiplier" matches "damagemultiplier".</summary>
        internal static string Norm(string key)
        {
            string k = (key ?? "").ToLowerInvariant();
            if (k.StartsWith("m_", StringComparison.Ordinal)) k = k.Substring(2);
            return k.Replace("_", "").Replace(" ", "");
        }

        private struct Context
        {
            public string Kind, Key, Title, Path;
            public int Step;
        }

        private sealed class Walker
        {
            private static readonly Regex Digits = new Regex(@"\d+");
            private static readonly string[] MultiplierKeys = { "damagemultiplier", "multiplier", "damageratio", "ratio" };
            private static readonly string[] FixedKeys = { "fixeddamage", "damage", "amount", "basedamage", "fixedamount" };
            private static readonly string[] CountKeys = { "count", "hitcount", "times", "repeat", "hits" };

            private readonly Breakdown _b;
            private readonly string _category;

            public Walker(Breakdown b) { _b = b; _category = b.Category; }

            public static Context Start(string category)
            {
                switch (category)
                {
                    case "weapons": return new Context { Kind = "Passive", Key = "", Title = "", Path = "", Step = 0 };
                    case "characters":
                    case "darks": return new Context { Kind = "Attack", Key = "", Title = "", Path = "", Step = 0 };
                    case "essences": return new Context { Kind = "Active", Key = "", Title = "", Path = "", Step = 0 };
                    case "inscriptions": return new Context { Kind = "Inscription", Key = "", Title = "", Path = "", Step = 1 };
                    case "upgrades": return new Context { Kind = "Passive", Key = "", Title = "", Path = "", Step = 0 };
                    default: return new Context { Kind = "Effect", Key = "", Title = "", Path = "", Step = 0 };
                }
            }

            /// <summary>One object of the hierarchy: its context, its hits as one step, then its children.</summary>
            public void Object(Dictionary<string, object> obj, Context outer, bool inherit)
            {
                string name = obj.TryGetValue("name", out object n) ? n as string ?? "" : "";
                List<Dictionary<string, object>> components = (obj.TryGetValue("components", out object c) ? c as List<object> : null)?
                    .OfType<Dictionary<string, object>>().ToList() ?? new List<Dictionary<string, object>>();
                // The root is the gear itself: its name says nothing about a section.
                Context ctx = inherit || outer.Path.Length == 0 ? outer : Decide(name, components, outer);
                ctx.Path = ctx.Path.Length > 0 ? ctx.Path + "/" + name : name;

                var step = new Step();
                foreach (Dictionary<string, object> component in components)
                {
                    if (Str(component, "$type") == "AttackDamage" && _b.BaseMax <= 0)
                    {
                        _b.BaseMin = Num(component, "minattackdamage");
                        _b.BaseMax = Num(component, "maxattackdamage");
                    }
                    double cooldown = Cooldown(component);
                    if (cooldown > 0)
                    {
                        Section s = SectionFor(ctx);
                        s.Cooldown = Math.Max(s.Cooldown, cooldown);
                    }
                    if (_category == "items") Upgrades(component);
                    Scan(component, step, ctx, 0);
                }
                if (step.Hits.Count > 0) SectionFor(ctx).Steps.Add(step);

                if (obj.TryGetValue("children", out object children) && children is List<object> list)
                    foreach (Dictionary<string, object> child in list.OfType<Dictionary<string, object>>())
                        Object(child, ctx, inherit);
            }

            private Context Decide(string name, List<Dictionary<string, object>> components, Context outer)
            {
                Context ctx = outer;
                string norm = Norm(name);
                // What the object says it is: its name and its components' "type" fields (an action's type).
                string tokens = norm + " " + string.Join(" ", components.Select(x => Norm(Str(x, "type"))));
                string number = Digits.Match(name).Value;
                switch (_category)
                {
                    case "items":
                    case "essences":
                        return ctx;
                    case "inscriptions":
                        if (tokens.Contains("super") || tokens.Contains("tuned")) ctx.Step = Section.SuperStep;
                        else if (number.Length > 0 && ctx.Step != Section.SuperStep) ctx.Step = int.Parse(number, CultureInfo.InvariantCulture);
                        return ctx;
                    case "upgrades":
                        if (number.Length > 0) { ctx.Kind = "Level"; ctx.Key = int.Parse(number, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture); }
                        return ctx;
                }
                Dictionary<string, object> skill = components.FirstOrDefault(x => Str(x, "$type") == "SkillInfo" && !string.IsNullOrEmpty(Str(x, "key")));
                // Once an object has said what it is, its children are parts of it ("Attack 2" inside
                // a skill stays the skill's), unless one carries a skill of its own.
                if (skill == null && outer.Kind != Start(_category).Kind) return ctx;
                string kind = skill != null ? "Skill"
                    : tokens.Contains("swap") ? "Swap"
                    : tokens.Contains("jump") ? "Jump"
                    : tokens.Contains("dash") ? "Dash"
                    : tokens.Contains("skill") ? "Skill"
                    : tokens.Contains("passive") ? "Passive"
                    : tokens.Contains("attack") || tokens.Contains("basic") || tokens.Contains("combo") ? "Basic"
                    : null;
                if (kind == null) return ctx;
                ctx.Kind = kind;
                // A weapon's sections are told apart by kind, a skill's by its key, an enemy's moves by name.
                ctx.Key = skill != null ? Str(skill, "key") : _category == "weapons" ? "" : name;
                if (_category == "darks") ctx.Title = WeaponRefiner.Humanize(name);
                return ctx;
            }

            private Section SectionFor(Context ctx)
            {
                Section s = _b.Sections.FirstOrDefault(x => x.Kind == ctx.Kind && x.Key == ctx.Key && x.Step == ctx.Step);
                if (s != null) return s;
                s = new Section { Kind = ctx.Kind, Key = ctx.Key ?? "", Step = ctx.Step, Title = ctx.Title ?? "", Path = ctx.Path ?? "" };
                _b.Sections.Add(s);
                return s;
            }

            /// <summary>Every hit inside a value; a prefab written in place is walked as part of this context.</summary>
            private void Scan(object value, Step step, Context ctx, int depth)
            {
                if (depth > 12) return;
                if (value is List<object> list)
                {
                    foreach (object item in list) Scan(item, step, ctx, depth + 1);
                    return;
                }
                if (!(value is Dictionary<string, object> dict)) return;
                if (dict.TryGetValue("prefab", out object prefab) && prefab is Dictionary<string, object> inner)
                {
                    Object(inner, ctx, true);
                    return;
                }
                Hit hit = HitOf(dict);
                if (hit != null)
                {
                    step.Hits.Add(hit);
                    return;
                }
                foreach (object field in dict.Values) Scan(field, step, ctx, depth + 1);
            }

            private Hit HitOf(Dictionary<string, object> dict)
            {
                string attribute = null;
                foreach (KeyValuePair<string, object> pair in dict)
                    if (Norm(pair.Key) == "attribute" && pair.Value is string a) attribute = a;
                if (attribute == null) return null;

                var hit = new Hit
                {
                    Attribute = attribute,
                    AttackType = Str(dict, "attacktype") ?? "",
                    MotionType = Str(dict, "motiontype") ?? "",
                    AdaptiveForce = Bool(dict, "adaptiveforce") || Bool(dict, "adaptive"),
                    UsesEnemyStats = _category == "darks",
                };
                object multiplier = Find(dict, MultiplierKeys);
                object amount = Find(dict, FixedKeys);
                if (amount != null && (multiplier == null || attribute == "Fixed"))
                {
                    (hit.Min, hit.Max) = RangeOf(amount);
                    hit.UsesSkullDamage = false;
                }
                else
                {
                    // A hit that names no amount deals the skull's damage as it is.
                    hit.UsesSkullDamage = true;
                    hit.Multiplier = multiplier != null ? RangeOf(multiplier).Item1 : 1;
                }
                object count = Find(dict, CountKeys);
                if (count is double d && d > 1) hit.Count = (int)d;
                return hit;
            }

            /// <summary>A number, or a {min,max} / {x,y} range.</summary>
            private static (double, double) RangeOf(object value)
            {
                if (value is double d) return (d, d);
                if (value is Dictionary<string, object> r)
                {
                    double min = Num(r, "min"), max = Num(r, "max");
                    if (min == 0 && max == 0) { min = Num(r, "x"); max = Num(r, "y"); }
                    return (Math.Min(min, max), Math.Max(min, max));
                }
                return (0, 0);
            }

            private static double Cooldown(Dictionary<string, object> component)
            {
                object cooldown = Find(component, new[] { "cooldown", "cooldowntime" });
                if (cooldown is double d) return d;
                if (cooldown is Dictionary<string, object> inner)
                    return Find(inner, new[] { "time", "cooldowntime", "duration", "maxtime", "seconds" }) is double t ? t : 0;
                return 0;
            }

            /// <summary>"Becomes …": a field naming the item this one upgrades into, and beside it the item it needs.</summary>
            private void Upgrades(Dictionary<string, object> component)
            {
                foreach (KeyValuePair<string, object> pair in component)
                {
                    string key = Norm(pair.Key);
                    if (!key.Contains("upgrade") && !key.Contains("evolv")) continue;
                    string target = NameIn(pair.Value);
                    if (string.IsNullOrEmpty(target) || _b.Upgrades.Any(u => u.TargetName == target)) continue;
                    string own = component.Where(p => Norm(p.Key) is string k && (k.Contains("require") || k.Contains("own") || k.Contains("need")))
                        .Select(p => NameIn(p.Value)).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";
                    _b.Upgrades.Add(new Upgrade { TargetName = target, OwnItemName = own });
                }
            }

            private static string NameIn(object value) =>
                value as string ?? (value is Dictionary<string, object> d ? Str(d, "name") ?? Str(d, "asset") ?? Str(d, "character") : null);

            private static object Find(Dictionary<string, object> dict, string[] keys)
            {
                foreach (string wanted in keys)
                    foreach (KeyValuePair<string, object> pair in dict)
                        if (Norm(pair.Key) == wanted && pair.Value != null) return pair.Value;
                return null;
            }

            private static string Str(Dictionary<string, object> dict, string key) => Find(dict, new[] { Norm(key) }) as string;
            private static double Num(Dictionary<string, object> dict, string key) => Find(dict, new[] { Norm(key) }) is double d ? d : 0;
            private static bool Bool(Dictionary<string, object> dict, string key) => Find(dict, new[] { Norm(key) }) is bool b && b;
        }
    }
}
