/*
 * Holds a fixed list of Japanese reading notes, built once when the class is first used, and
 * serves them either as the whole ordered list or one at a time by exact key. Build produces the
 * list, Entries keeps it, and ByKey indexes that same list, so enumeration and lookup return the
 * same objects. No member changes the list or the dictionary after type initialization. Keys group
 * the notes by a prefix before the "|" separator.
 */
namespace RenreTix.Text.Library;

/// <summary>
/// All state lives in static initializers, so an exception there, such as one from a duplicate key,
/// surfaces as a TypeInitializationException on every later access to the class.
/// </summary>
public static class SchoolNoteLibrary
{
    /// <summary>
    /// Every entry is built with this value as its first argument, so all the notes share one
    /// category, and changing it relabels them all.
    /// </summary>
    public const string Category = "日界・旺衰の流派解説";

    /// <summary>
    /// This must stay above ByKey, because static field initializers run in textual order. If it
    /// moved below, Entries would still be null when the dictionary is built, and type
    /// initialization would fail. The list keeps the order the entries are written in Build.
    /// </summary>
    public static IReadOnlyList<PremiumReadingEntry> Entries { get; } = Build();

    /// <summary>
    /// Ordinal comparison means a key must match exactly, including the "|" separator and
    /// full-width versus half-width characters. ToDictionary throws on a duplicate key, so each new
    /// entry needs a key that is not already used.
    /// </summary>
    private static readonly Dictionary<string, PremiumReadingEntry> ByKey =
        Entries.ToDictionary(e => e.Key, StringComparer.Ordinal);

    /// <summary>
    /// Returns the matching entry, or null when no entry has that key. For example, "日界|0時切替"
    /// yields the second note, while an unlisted key such as "日界|1時切替" yields null. A null key
    /// throws instead of returning null, because Dictionary rejects null keys.
    /// </summary>
    public static PremiumReadingEntry? Find(string key) => ByKey.GetValueOrDefault(key);

    /// <summary>
    /// Runs once, during type initialization. Each body is a raw string literal: the whitespace to
    /// the left of the closing triple quote is stripped from every line. Body lines must therefore
    /// stay indented at least that far, or the code will not compile. The text starts on the line
    /// after the opening quotes.
    /// </summary>
    private static IReadOnlyList<PremiumReadingEntry> Build() =>
    [
        new(Category, "日界|子初換日",
            "日界に子初換日（23時切替）を採るとき",
            """
            日界とは、日の干支が切り替わる時刻のことです。子初換日は、子の刻の始まりにあたる23時で日柱を翌日へ進める考え方で、本ソフトの既定です。夜の23時台に立てた卦は、翌日の日辰で読まれます。断易は日辰を強い判断材料にするため、日界の違いは、旬空、六獣の起点、冲や合の日の判定に影響します。流派によっては0時で切り替えるため、同じ時刻でも日辰が異なることがあります。鑑定書には採用した日界を明記してあり、どの基準で読んだかを後から確かめられます。他の資料と照らし合わせるときは、まず日界の設定をそろえて比べるのが近道です。夜に占う機会が多い方は、この既定のまま使うと、暦の考え方と鑑定書の日辰が一貫して整います。
            """),
        new(Category, "日界|0時切替",
            "日界に0時切替を採るとき",
            """
            0時切替は、日付が変わる0時で日柱を進める考え方です。日常の暦と同じ感覚で扱えるため、分かりやすいという利点があります。この設定では、夜の23時台に立てた卦も、その日の日辰で読まれます。断易は日辰から旬空や六獣の起点を導くため、日界を変えると、23時台の卦では空亡の2支や六獣の並びが変わることがあります。本ソフトは、流派プロファイルで日界を選べる設計にしてあり、鑑定書には採用した設定を載せています。0時切替で読んだ結果を、子初換日で読み直すと、23時台の卦だけ違いが出るので、比べて確かめるのも一つの方法です。日付の感覚を日常の暦と合わせたい場合に向く設定で、切り替えの前後だけ注意すれば、扱いに迷いは出ません。
            """),
        new(Category, "日界|23時台の起卦",
            "23時台に立てた卦を読むとき",
            """
            23時台に立てた卦は、日界の設定によって、日辰が前日になるか翌日になるかが分かれます。子初換日なら翌日の干支、0時切替なら当日の干支です。日辰が違えば、旬空の2支、六獣の起点、日辰と各爻の冲合の判定、日破や暗動の有無などが変わり、読み筋の細部も動きます。ふだんは差が出ない設定でも、この時間帯だけは注意が必要です。鑑定書の暦ヘッダには、起卦の日時と採用した日界、導かれた日辰が並べてあります。夜遅い占いのときは、日界の設定を確認したうえで、必要なら両方の設定で読み比べると、判断の幅が見えやすくなります。迷ったときは、日界を変えた二通りの読みで、旬空や六獣がどう動くかを確かめると、判断材料が増えます。
            """),
        new(Category, "旺衰|旺",
            "月令に対する旺衰が旺のとき",
            """
            旺衰の5段のうち、旺は、爻の五行が月建の五行と同じときです。月令の力を直接受けて勢いが強い状態と読まれ、断易では、爻の力を量る最初の物差しになります。用神が旺であれば、事柄が形になりやすい土台があると受け取ります。ただし、旺であっても、日辰に冲されたり、動爻に剋されたりすれば、読みが変わる場合があります。旺は月令との関係だけを示す段であり、他の要因とあわせて総合的に判断します。本ソフトでは、旺の爻を表示上も旺とし、勢いが過ぎる場合は応期の規則で収束の時期も確かめます。月が替わると旺の爻も入れ替わるため、年筮の月ごとの推移とあわせて、勢いの続く期間も確かめておくと安心です。鑑定書の旺衰欄では、月令の段と、日辰や動爻を加えた総合の表示が並びます。
            """),
        new(Category, "旺衰|相",
            "月令に対する旺衰が相のとき",
            """
            旺衰の5段のうち、相は、爻の五行が月建の五行から生じられるときです。月令の力を分けてもらい、これから勢いを増していく状態と読まれます。旺ほどの強さはありませんが、伸びしろのある中間の力として扱い、本ソフトの3段表示では平にまとめます。用神が相であれば、事柄は徐々に整っていく形で、焦らず手順を踏む姿勢が合います。動爻や日辰の助けがあれば力が増し、逆に冲や剋を受ければ弱まります。相の爻は、月が替われば旺衰の位置も変わるため、年筮の月ごとの推移とあわせて眺めると、見通しがつかみやすくなります。旺との差は一段階ですが、見通しとしては、これから上向く余地が残っている状態として心強く受け取れます。伸びしろを活かす使い方として、準備の時間を先に確保する流れが合います。
            """),
        new(Category, "旺衰|休",
            "月令に対する旺衰が休のとき",
            """
            旺衰の5段のうち、休は、爻の五行が月建の五行を生じる側にあたるときです。力を月令に分け与え、自分は休んでいる状態と読まれます。力が出し尽くされたというより、静かに養う時期という見方もあります。本ソフトの3段表示では弱にまとめますが、休の爻は日辰や動爻の助けを受ければ持ち直しやすいとされます。用神が休であれば、事柄が進むには支えが必要で、元神の力や生じる日辰の存在が大切になります。応期の規則では、生じる日や、旺じる日が候補になりやすい段です。焦って動くよりも、養う時間を意識した段取りが合います。休は弱い段に数えますが、静かに力を蓄える意味もあるため、結論を急がず、支えを足していく姿勢が似合います。
            """),
        new(Category, "旺衰|囚",
            "月令に対する旺衰が囚のとき",
            """
            旺衰の5段のうち、囚は、爻の五行が月建の五行を剋す側にあたるときです。月令に力を向けていながら、受け止められて動きにくい状態を、囚われるという言葉で表します。本ソフトの3段表示では弱にまとめます。用神が囚であれば、事柄が自由に動きにくく、条件が整うまで時間がかかる形と読みます。ただし、月令以外の要因、たとえば日辰の生や動爻の助けがあれば、状況が変わる余地は十分にあります。囚の爻は、応期の規則で、生じる日や、同じ五行の日が候補になります。固い状況ほど、一つずつ条件をほぐす姿勢が合います。囚は弱の段ですが、変わる余地は十分にあります。要因の一覧で支えとなる事実がないか、丁寧に確かめてください。囚の爻に頼る見立てでは、元神や日辰の助けを探すところから始めます。
            """),
        new(Category, "旺衰|第五段",
            "月令に最も抑えられる段のとき",
            """
            旺衰の5段の最後は、爻の五行が月建の五行に剋されるときで、月令から最も強く抑えられる段です。本ソフトでは、この段を表示上は弱にまとめ、月令の力が最も届きにくい状態として読みます。用神がこの段にあるとき、事柄は動きにくい形ですが、月令以外の要因、たとえば日辰の生や合、動爻の助け、元神の働きによって、状況が変わる可能性は残ります。固定された結論ではなく、補うべき点が見えやすい段とも受け取れます。応期の規則では、生じる日、同じ五行の日、墓を開く日などが候補になります。焦らず、支えを一つずつ足していく読み方が合います。鑑定書の要因一覧には、この段を押し上げる事実が並ぶことがあり、総合的な旺衰はそれを踏まえて読みます。
            """),
        new(Category, "旺衰|3段表示",
            "旺衰を3段で表示するとき（旺・平・弱）",
            """
            断易の旺衰は、内部では月令との関係を旺・相・休・囚・第五段の5段で持ちます。本ソフトの既定は、これを旺・平・弱の3段にまとめた表示です。旺は旺のまま、相は平、休・囚・第五段は弱として表示し、月建に冲されて月破となった爻は、段にかかわらず弱として扱います。3段表示は見やすさを優先した区分で、細かい段の違いは、プロファイルで5段表示に切り替えれば確かめられます。どちらの表示でも内部の計算は同じで、読み筋の根拠となる要因の一覧は変わりません。表示の違いを、見方の違いとして受け取ってください。表示が3段でも、鑑定文の読み筋は5段の内部情報も踏まえて作られており、読み取れる内容に差はありません。画面と鑑定書の表示は同じ基準で、どの段で読んだかを後から確かめられます。
            """),
        new(Category, "流派|変爻の六親",
            "変爻の六親を決める宮の基準",
            """
            動爻が変じた先の爻には、六親を付けます。その基準となる宮は、流派によって二通りあります。一つは、本卦の宮を基準にして変爻の六親を決める方法で、本ソフトの既定です。動爻から変爻への関係を、同じ宮の物差しで比べられるのが利点です。もう一つは、変卦の宮を基準にする方法で、変卦を一つの独立した卦として見る考え方です。同じ変爻でも、基準が違えば六親が変わり、読み筋の細部も動きます。鑑定書には採用した基準が明記されており、他の資料と照合するときの手がかりになります。古い資料と照らす際は、基準の違いで六親が食い違うことがあるため、まず基準をそろえて見比べてください。流派の違いを知っておくと、資料ごとの表記の差に落ち着いて向き合えます。
            """),
        new(Category, "流派|進退神の組",
            "進退神の組の数（8組と7組）",
            """
            進神と退神は、動爻が同じ五行の別の支へ進む、あるいは退く形で、断易では勢いの増減を読む手がかりになります。どの支の組を進退神に数えるかは流派で異なり、本ソフトの既定は8組、戌丑の組を除く設定は7組です。組の数が違うと、戌と丑のあいだの動きを進退神とするかどうかが変わり、読み筋が分かれます。該当する卦は多くありませんが、該当した場合は、読みの細部に影響します。鑑定書には、採用した組の数を明記しており、他の資料と見比べるときは、まずこの設定をそろえると、違いの理由が見つけやすくなります。設定は流派プロファイルで切り替えられ、同じ卦で結果が変わるかどうかを、両方の設定で試すこともできます。該当する卦かどうかは、動変の詳細欄で確かめることができます。
            """),
        new(Category, "流派|月破と旬空",
            "月破・旬空を読むときの考え方",
            """
            月破は、爻の支が月建に冲されて力が崩れた状態、旬空は、日辰から導かれる空亡の2支にあたる状態です。どちらも爻の働きが弱まる要因ですが、永続的なものではないと読まれます。月破は月が替われば関係が変わり、填める日や合の日で持ち直す見方があり、旬空は旬が明けたり、値日や冲の日が来たりすれば解けるとされます。本ソフトは、これらを事実として整理して示し、応期の規則で時期の候補を挙げます。どの程度重く見るかは流派で幅があるため、鑑定書の要因一覧と応期の候補をあわせて、総合的に判断してください。空破が重なるときほど、時期の候補を複数見比べ、一つの日付に頼りすぎない読み方を心がけると安心です。空破の扱いに幅があることを知っておくと、鑑定書の候補を柔軟に使えます。
            """),
    ];
}
