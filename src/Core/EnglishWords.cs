/*
 * Provides a fixed vocabulary of common English words as a lookup set. One long space-separated
 * constant is split once, on the first request, into a case-sensitive hash set, which is then
 * cached and handed to every caller. The list mixes everyday conversational words, contraction
 * stems without apostrophes, and fantasy or game terms, all in lowercase ASCII, with American and
 * British spellings side by side (armor/armour, color/colour, honor/honour, gray/grey,
 * center/centre, favor/favour). Matching is ordinal, so a caller must lowercase a token before
 * checking it: "Sword" misses while "sword" hits.
 */
using System;
using System.Collections.Generic;

namespace Gatitles.Core
{
    /// <summary>
    /// Contractions appear only as the part before the apostrophe. The set contains "don", "isn"
    /// and "couldn", but not "don't" or "dont", so a lookup of a whole contraction misses unless
    /// the text is cut at the apostrophe first. Informal forms such as "gonna", "wanna" and "gotta"
    /// are stored whole. The one-letter words "a" and "i" are also present, so those single-letter
    /// tokens count as known. Any other single letter does not.
    /// </summary>
    internal static class EnglishWords
    {
        // Curated set of common English words (lowercase, ASCII).
        // Includes top conversational vocabulary + gaming UI terms
        // (quest, shield, potion, mana, etc.).
        private const string Words =
"a able about above accept across act action actually add admit afraid " +
"after afternoon again against age ago agree ahead aid aim air alarm alive " +
"all allow almost alone along already alright also although always am among " +
"amount an ancient and anger angry animal another answer any anybody anyone " +
"anything anyway anywhere apart appear apple approach are area arm armor " +
"armour army around arrive arrow art as ash aside ask asleep at attack " +
"attempt attention aunt avoid awake away awful baby back bad badly bag bait " +
"ball band bank bar bare barely base basement basic battle bay be beach " +
"bear beast beat beautiful beauty became because become bed been beer " +
"before beg began begin beginning behind being believe bell belong below " +
"belt bench beneath beside best bet betray better between beyond big bigger " +
"bird birth bit bite bitter black blade blame blank bleed bless blind block " +
"blood bloody blow blue board boat body bomb bond bone book boot border " +
"bored boring born boss both bother bottle bottom bought bound bow bowl box " +
"boy brain branch brave bread break breath breathe bridge brief bright " +
"bring broke broken brother brought brown build building built bullet burn " +
"burning bury business busy but buy by bye cabin call called calm came camp " +
"can cannot captain capture car card care careful carefully carry case cast " +
"castle cat catch caught cause cave cell center centre certain certainly " +
"chain chair chance change chaos charge chase cheap check chest chief child " +
"children choice choose chose chosen church circle citizen city claim class " +
"clean clear clearly clever climb clock close closed closer cloth clothes " +
"cloud club clue coast coat code coffee cold collect color colour come comes " +
"comfort coming command commander common company complete completely " +
"computer concern control cook cool cop copy core corner correct cost could " +
"council count country couple courage course court cousin cover coward crack " +
"craft crash crazy create creature crew crime cross crowd crown cruel crush " +
"cry crystal cup cure curse cut cute dad daddy damage damn dance danger " +
"dangerous dare dark darkness date daughter dawn day days dead deadly deal " +
"dear death debt decide decision deep defeat defend defense deliver demon " +
"deny depend deserve desert design desire desk despite destroy destroyed " +
"destiny detail detective device devil did die died dig dinner direct " +
"direction dirt dirty disappear discover distance do doctor does dog doing " +
"dollar done door double doubt down dragon drag drank draw dream dress " +
"drink drive drop drove drug drunk dry duck due dumb during dust duty dying " +
"each ear early earn earth easily east easy eat edge effort egg eight either " +
"else elder empire empty end enemy energy engine enjoy enough enter entire " +
"entrance equal escape especially even evening event ever every everybody " +
"everyone everything everywhere evidence evil exact exactly example except " +
"exchange excuse exist exit expect expensive experience explain explore " +
"extra eye eyes face fact fade fail failed failure fair faith fake fall " +
"fallen false fame family famous fan far farm fast fat fate father fault " +
"favor favour fear feast fed feed feel feeling feels feet fell fellow felt " +
"female fever few field fifty fight fighter fighting figure file fill filled " +
"film final finally find fine finger finish fire first fish fit five fix " +
"flag flame flash flat flee flesh flew flight float floor flow flower fly " +
"focus follow followed following food fool foolish foot for force forest " +
"forever forget forgive forgot forgotten form former fort fortune forward " +
"fought found four free freedom fresh friend friends frightened from front " +
"frozen fruit full fully fun funny fur further future gain game garden gas " +
"gate gather gave general gentle gentleman get gets getting ghost giant gift " +
"girl give given glad glass go goal god goes going gold golden gone good " +
"goodbye got gotten grab grace grand grandfather grandmother grass grave gray " +
"great green grew grey ground group grow grown guard guess guest guide guild " +
"guilt guilty gun guy guys had hair half hall hand handle hang happen " +
"happened happy hard harm has hat hate have having he head heal health hear " +
"heard heart heat heaven heavy held hell hello help her here hero hey hi " +
"hidden hide high hill him himself his history hit hold hole holy home honest " +
"honey honor honour hope horrible horse hospital host hot hotel hour house " +
"how however huge human hundred hungry hunt hunter hurry hurt husband i ice " +
"idea idiot if ill imagine immediately important impossible in indeed " +
"information inside instead interest interesting into iron is island it item " +
"its itself jacket jail job join joke journey joy judge jump just justice " +
"keep kept key kick kid kill killed killer killing kind king kingdom kiss " +
"kitchen knee knew knife knight knock know knowledge known knows lab labor " +
"lack lady laid lake land language large last late later laugh law lay lead " +
"leader learn least leather leave led left leg legend less lesson let letter " +
"level liar lie life lift light like likely limit line lion lip list listen " +
"little live lived lives living load loaded local lock locked long longer " +
"look looked looking looks loose lord lose losing loss lost lot loud love " +
"loved lovely lover low loyal luck lucky lunch mad made magic main make " +
"making male man manage many map mark market marry master match matter may " +
"maybe me meal mean means meant meat meet meeting member memory men mention " +
"mercy mess message met metal middle might mile military milk mind mine " +
"minute mirror miss missing mission mistake mom moment money monster month " +
"moon more morning most mother mountain mouth move moved movement much mud " +
"murder music must my myself mystery name nature near nearly neck need needed " +
"needs neither nervous never new news next nice night nine no nobody noise " +
"none nor normal north nose not note nothing notice now number obey object " +
"ocean odd of off offer office officer often oh oil ok okay old on once one " +
"ones only onto open opened opportunity or order orders other others " +
"otherwise ought our ours ourselves out outside over own owner pack page " +
"paid pain paint pair palace paper pardon parent park part partner party " +
"pass passed past path patient pay peace people perfect perhaps period " +
"person pick picture piece pig place plan planet plant plate play player " +
"please pleasure plenty pocket point poison police poor popping position " +
"possible pound power powerful practice prepare present president press " +
"pretty prevent price pride priest prince princess prison prisoner private " +
"prize probably problem promise proof protect proud prove pull punch punish " +
"pure push put queen question quick quickly quiet quite race rain raise ran " +
"rather reach read ready real reality realize really reason rebel receive " +
"recognize record red refuse relax release remain remember remind remove " +
"repeat report rescue rest return reward rich rid ride right ring rise risk " +
"river road rock role roll roof room rope rose rough round royal rule run " +
"running sad safe said sail saint sake same sand sat save saved saw say " +
"saying says scare scared scene school score scream sea search season seat " +
"second secret see seek seem seems seen sell send sense sent serious serve " +
"service set settle seven several shadow shake shall shame shape share sharp " +
"she ship shirt shit shock shoot shop short shot should shoulder shout show " +
"shut sick side sight sign signal silence silent silly silver simple since " +
"sing single sir sister sit situation six size skill skin sky sleep slow " +
"slowly small smart smell smile smoke snake snow so soft soldier some " +
"somebody somehow someone something sometimes somewhere son song soon sorry " +
"sort soul sound south space speak special speed spell spend spent spirit " +
"spot spread spring spy square staff stage stairs stand star start started " +
"state station stay steal step stick still stone stop stopped store storm " +
"story straight strange stranger street strength strike strong struggle " +
"stuck stuff stupid succeed success such sudden suddenly suffer summer sun " +
"supply support suppose sure surely surprise surrender survive suspect sweet " +
"sword system table tail take taken takes taking tale talk talking tall task " +
"taste taught tea teach team tear tell temple ten terrible test than thank " +
"thanks that the their them themselves then there therefore these they thief " +
"thin thing things think thinking third this those though thought thousand " +
"threat three threw throat throne through throw thus ticket tie tight till " +
"time tiny tired to today together told tomorrow tongue tonight too took " +
"tool top torch total touch tough toward towards tower town track trade " +
"trail train trap travel treasure tree trial tribe trick tried trip troop " +
"trouble truck true truly trust truth try trying turn twelve twenty twice " +
"two ugly uncle under understand understood unless until up upon upset us " +
"use used useful useless usual usually valley value very victim victory view " +
"village villain visit voice wait waiting wake walk wall want wanted war warm " +
"warn warrior was wash waste watch water wave way we weak weapon wear weather " +
"week weight weird welcome well went were west wet what whatever wheel when " +
"where whether which while whisper white who whole whom whose why wide wife " +
"wild will willing win wind window wine wing winter wise wish witch with " +
"within without witness woke wolf woman women won wonder wonderful wood word " +
"work worked world worry worse worst worth would wound write wrong wrote " +
"yard yeah year years yell yellow yes yesterday yet you young your yours " +
"yourself youth zone " +
// Common contractions
"don won isn aren wasn weren didn doesn haven hasn hadn couldn wouldn " +
"shouldn mustn ain gonna wanna gotta " +
// Gaming UI / RPG terms
"quest shield potion boss loot ammo reload mana inventory checkpoint " +
"objective respawn spawn enemies allies ally upgrade unlock unlocked equip " +
"equipment level levels mission missions skillful stealth sneak crouch " +
"sprint dodge parry combo damage heal healing revive teammate squad base " +
"raid dungeon portal relic artifact merchant blacksmith tavern guardian " +
"mage wizard sorcerer archer hunter assassin knight paladin rogue undead " +
"zombie zombies orc orcs elf elves dwarf goblin";

        /// <summary>
        /// Null until Set is first read, then the one shared instance for the rest of the process;
        /// nothing in this class resets it.
        /// </summary>
        private static HashSet<string> _set;
        /// <summary>
        /// Every read returns the same mutable set, never a copy. A caller that adds or removes
        /// entries therefore changes the result of Contains for every later caller in the process
        /// as well.
        /// </summary>
        public static HashSet<string> Set
        {
            get
            {
                // The null test is the only gate, so every read after a completed build skips
                // straight to the return.
                if (_set == null)
                {
                    // Ordinal comparison matches exact characters with no culture or case folding,
                    // which fits a list that is already lowercase ASCII.
                    var set = new HashSet<string>(StringComparer.Ordinal);
                    // Each concatenated literal ends with a space, and that space keeps the words
                    // of adjacent pieces apart. Without the space after "zone", that word and
                    // "don" from the next piece would fuse into the single token "zonedon", and
                    // neither real word would be found. RemoveEmptyEntries drops the empty tokens
                    // that a doubled space would produce, so no blank entry reaches the set.
                    string[] tok = Words.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // HashSet.Add ignores a word that is already present, and several words appear
                    // twice, such as boss, damage, level, knight, heal, base and won. As a result
                    // the set holds fewer entries than the token array.
                    for (int i = 0; i < tok.Length; i++) set.Add(tok[i]);
                    // The local set is stored into _set only after the loop finishes. If Split or
                    // Add throws, _set stays null and the next read retries the whole build, so a
                    // half-filled set is never cached.
                    _set = set;
                }
                return _set;
            }
        }
    }
}
