/*
 * Builds one calibration tile, checks it, and renders it as both an SVG document and a Gerber
 * photoplot sized to an A4 page in millimetres. The tile holds 245 circular markers in 20 size
 * levels, plus rulers and captions. Generate parses the embedded marker table and has AddTile
 * append lines, circles and rectangles, each dark or clear, to a single Scene. It then runs
 * Validate, which throws InvalidOperationException on the first broken rule, and hands the same
 * operation list to both renderers. Each marker is a dark disc with its letter and a ring of dots
 * cut out in clear: one orientation dot, plus one dot per set bit of a Hamming-style code of its
 * level number. Both renderers emit every dark operation before every clear one, so clear shapes
 * appear white in SVG and as clear polarity in Gerber.
 */
using System.Globalization;
using System.Text;

namespace UMViewer.Patterns;

/// <summary>
/// Deterministic calibration artwork generator producing SVG and Gerber documents as strings.
/// </summary>
internal static class CalibrationPatternGenerator
{
    internal const string FileStem = "UMViewer_Calibration_Pattern_A4_1up_20level_30mm_to_0p05mm";
    /// <summary>
    /// A4 page size in millimetres. Validate rejects any operation whose bounds leave this page,
    /// and the SVG header writes the same 210 by 297 size as literals, so both places must change
    /// together.
    /// </summary>
    private const double PageWidth = 210.0;
    private const double PageHeight = 297.0;
    /// <summary>
    /// Size of the marker field. Marker X and Y values are offsets from its top-left corner,
    /// Validate keeps each disc inside it, and the rulers and frame are laid out around it.
    /// </summary>
    private const double PatternWidth = 70.0;
    private const double PatternHeight = 30.0;
    /// <summary>
    /// Centres the field on the page: (210 - 70) / 2 = 70 mm across and (297 - 30) / 2 = 133.5 mm
    /// down.
    /// </summary>
    private const double OriginX = 70.0;
    private const double OriginY = 133.5;
    private const double StartDiameter = 30.0;
    /// <summary>
    /// AddMarker also reuses this value as a factor, sizing each code dot at 0.05 of its marker's
    /// diameter.
    /// </summary>
    private const double EndDiameter = 0.05;
    /// <summary>
    /// Twenty level letters, one per entry of CopyCounts. A letter's position here is its level
    /// index, and AddTile prints the legend in this order.
    /// </summary>
    private const string Letters = "ABCDEFGHJKLMNPRTUVXY";
    /// <summary>
    /// One marker per line: letter, level number 1 to 20, copy number within the level, diameter,
    /// then centre X and Y. All lengths are in millimetres relative to the field's top-left corner.
    /// The diameters fall by about 1.4003 per level, from 30 for A to about 0.05 for Y. LoadMarkers
    /// parses this text; Validate then requires as many lines as CopyCounts adds up to, every disc
    /// inside the 70 by 30 field and no two discs overlapping.
    /// </summary>
    private const string PackedMarkerData = """
        A|1|1|30|15|15
        B|2|1|21.424108931549043|59.276086185820098|11.544677939422328
        C|3|1|15.299748117029315|40.164873636655003|22.109640186960288
        D|4|1|10.926115676149946|37.972803810120503|5.4795317512744575
        E|5|1|7.8027430814847349|53.200973406727385|26.041489760014386
        F|6|1|5.5722272580873202|66.865872583867755|27.155970264267523
        F|6|2|5.5722272580873202|29.291197566035656|2.8597498218337236
        G|7|1|3.9793334589536529|29.444214233797144|27.816882532805014
        G|7|2|3.9793334589536529|47.252950548381754|2.126712696288549
        H|8|1|2.8417891166526963|1.6330184238789132|1.4748592894871257
        H|8|2|2.8417891166526963|68.325479080686904|21.419580029150051
        H|8|3|2.8417891166526963|33.615046356066223|13.283017026604751
        J|9|1|2.0294266531885969|1.3097821150032316|28.38481310942819
        J|9|2|2.0294266531885969|68.780449816777363|1.3151869506408931
        J|9|3|2.0294266531885969|31.604893923175243|10.021974680962158
        J|9|4|2.0294266531885969|60.274793810655524|28.351181537214881
        K|10|1|1.4492885895500498|44.980417067303591|11.305912147068714
        K|10|2|1.4492885895500498|0.81198536537397159|24.562273046327061
        K|10|3|1.4492885895500498|25.087572987653672|29.166888563364072
        K|10|4|1.4492885895500498|61.676682563116614|24.625290360543421
        K|10|5|1.4492885895500498|5.1515813731270264|0.95414980741978161
        L|11|1|1.0349905538590445|46.100161146396736|7.122741126962298
        L|11|2|1.0349905538590445|4.6786416484261482|28.930010089130803
        L|11|3|1.0349905538590445|33.508069730495201|29.3116385222812
        L|11|4|1.0349905538590445|62.934164688112993|29.065885508131654
        L|11|5|1.0349905538590445|0.81346098900726793|4.886437750699252
        L|11|6|1.0349905538590445|24.193963001250307|0.53962340373030204
        L|11|7|1.0349905538590445|68.92187989423698|4.0198981250696999
        M|12|1|0.73912501230001482|46.742781024277974|14.334798667841024
        M|12|2|0.73912501230001482|0.82532349764240276|6.9062261782034273
        M|12|3|0.73912501230001482|23.264088416753214|29.160724911418317
        M|12|4|0.73912501230001482|69.428317401970759|23.931338914276999
        M|12|5|0.73912501230001482|66.063348133769509|0.45484966945872329
        M|12|6|0.73912501230001482|25.506168285625371|1.3155948108435878
        M|12|7|0.73912501230001482|2.593940353903327|26.180574490987357
        M|12|8|0.73912501230001482|31.995147967395358|16.80603414284754
        M|12|9|0.73912501230001482|47.729338440064993|29.49422029434982
        N|13|1|0.5278364925849347|41.628296972213583|12.355501640007375
        N|13|2|0.5278364925849347|0.80322432515595321|26.429009987626845
        N|13|3|0.5278364925849347|69.416738350744126|18.617381830425995
        N|13|4|0.5278364925849347|8.9338928752944042|0.46711296986699169
        N|13|5|0.5278364925849347|26.174726421507149|26.835288520625475
        N|13|6|0.5278364925849347|51.561069373099805|0.35481239256393171
        N|13|7|0.5278364925849347|49.339181331236674|29.630824224956314
        N|13|8|0.5278364925849347|58.9814969938259|24.572806223226486
        N|13|9|0.5278364925849347|29.9103816979984|7.3638657573055832
        N|13|10|0.5278364925849347|67.465165886493168|2.9092761909508691
        N|13|11|0.5278364925849347|49.571334709656533|20.095756541411166
        N|13|12|0.5278364925849347|31.804710863460905|18.618546429005434
        P|14|1|0.37694755050621404|30.110737714604451|23.621655467016616
        P|14|2|0.37694755050621404|66.605047677754627|1.7824991344146577
        P|14|3|0.37694755050621404|3.2966837011580514|3.8067335267618181
        P|14|4|0.37694755050621404|57.87666939825877|28.770284356399241
        P|14|5|0.37694755050621404|6.7366166209496301|29.415932352173908
        P|14|6|0.37694755050621404|43.383906923954662|0.71394417637266294
        P|14|7|0.37694755050621404|48.083802920606281|16.937919454813095
        P|14|8|0.37694755050621404|21.953910982621824|0.60708868056846343
        P|14|9|0.37694755050621404|36.674019239765776|13.705164454990271
        P|14|10|0.37694755050621404|69.69227592510309|16.732235167114872
        P|14|11|0.37694755050621404|45.453390965879919|29.600044873113543
        P|14|12|0.37694755050621404|53.799716782040377|0.44805960934812894
        P|14|13|0.37694755050621404|32.841410221926651|0.38033429510603073
        P|14|14|0.37694755050621404|64.448848217491502|23.221825278491043
        P|14|15|0.37694755050621404|44.442419327585711|8.806868393806214
        P|14|16|0.37694755050621404|0.26084728672957436|21.959124419621698
        R|15|1|0.26919217945085711|44.044198346338582|13.605797582234311
        R|15|2|0.26919217945085711|0.23261779795400658|29.472398995449858
        R|15|3|0.26919217945085711|7.2125082292101466|0.83366931615241113
        R|15|4|0.26919217945085711|69.493134220543524|29.857571783858134
        R|15|5|0.26919217945085711|64.292264643107544|0.19171466880529003
        R|15|6|0.26919217945085711|24.626058045968986|27.71117753943399
        R|15|7|0.26919217945085711|26.153973085493956|0.15999455681872643
        R|15|8|0.26919217945085711|31.346330601428402|14.739162218452641
        R|15|9|0.26919217945085711|48.566231019027391|28.174895367047089
        R|15|10|0.26919217945085711|50.183522704318449|0.73246705410004143
        R|15|11|0.26919217945085711|58.834969212937914|26.317674418669768
        R|15|12|0.26919217945085711|35.188462361682355|29.516874284743189
        R|15|13|0.26919217945085711|51.557156629128158|20.943381159231986
        R|15|14|0.26919217945085711|69.66656747363723|15.049482255823836
        R|15|15|0.26919217945085711|30.732398165630418|22.068689893993415
        R|15|16|0.26919217945085711|39.099754621636251|12.720319747096164
        R|15|17|0.26919217945085711|0.19963355963557056|8.5257125572539181
        R|15|18|0.26919217945085711|31.360162701368392|6.6134429489210786
        R|15|19|0.26919217945085711|45.098629964840846|4.9322770136332066
        R|15|20|0.26919217945085711|47.269205647731475|9.88262845890136
        T|16|1|0.19224008586920868|42.766374260008497|11.086953633066903
        T|16|2|0.19224008586920868|3.3418623895585324|29.900234200726647
        T|16|3|0.19224008586920868|69.86034064757915|27.875493307306289
        T|16|4|0.19224008586920868|7.9008408507474934|0.23028387620038709
        T|16|5|0.19224008586920868|67.414683043165624|0.43472667396534453
        T|16|6|0.19224008586920868|27.2461416271221|29.158182564394579
        T|16|7|0.19224008586920868|46.393851164115738|28.853789954388976
        T|16|8|0.19224008586920868|25.516286248390589|2.5917243896435247
        T|16|9|0.19224008586920868|52.716770824306785|1.6240284802227263
        T|16|10|0.19224008586920868|30.931670943877663|16.021344616159393
        T|16|11|0.19224008586920868|57.373746018773637|23.467605628087504
        T|16|12|0.19224008586920868|48.801162220724862|18.430740847596777
        T|16|13|0.19224008586920868|0.13300196564924635|10.475644427898104
        T|16|14|0.19224008586920868|42.075603808587694|0.2641052773121208
        T|16|15|0.19224008586920868|48.134358361681805|6.7517567263867688
        T|16|16|0.19224008586920868|69.898154604441814|15.320181539380314
        T|16|17|0.19224008586920868|36.472747101612477|12.076355814842993
        T|16|18|0.19224008586920868|31.368395516094363|24.483986406770306
        T|16|19|0.19224008586920868|65.062228853554458|21.953438887768502
        T|16|20|0.19224008586920868|47.136282936884129|12.112925555348548
        T|16|21|0.19224008586920868|31.303419421203586|8.0074112980092931
        T|16|22|0.19224008586920868|30.681353201265651|20.510224174657353
        T|16|23|0.19224008586920868|62.534552244114884|27.017562707961222
        T|16|24|0.19224008586920868|0.52818444441118662|21.106894265912125
        U|17|1|0.13728575135574228|45.111869946972597|14.268071555552325
        U|17|2|0.13728575135574228|0.16844903750540591|25.726343782542333
        U|17|3|0.13728575135574228|69.894712672382767|6.1592338061787224
        U|17|4|0.13728575135574228|19.550832314923156|0.11932802840842283
        U|17|5|0.13728575135574228|26.73154586440539|29.886459744020897
        U|17|6|0.13728575135574228|64.161654853333559|29.37820341758205
        U|17|7|0.13728575135574228|2.6011076360681225|4.8863172154856089
        U|17|8|0.13728575135574228|31.136342240067592|13.112483788474947
        U|17|9|0.13728575135574228|51.083716340113853|2.3571730478033466
        U|17|10|0.13728575135574228|47.416606095128863|27.336075013442684
        U|17|11|0.13728575135574228|33.124203818362872|1.1894478162139954
        U|17|12|0.13728575135574228|68.618419724473384|18.09845306445564
        U|17|13|0.13728575135574228|31.478268289799843|22.964059150692602
        U|17|14|0.13728575135574228|61.599741278839332|0.20783037380822206
        U|17|15|0.13728575135574228|37.69956346123368|12.870240225923496
        U|17|16|0.13728575135574228|50.090984823938768|21.736658051919388
        U|17|17|0.13728575135574228|8.2859280311098953|29.703386320965311
        U|17|18|0.13728575135574228|59.563642276536619|23.262944214299921
        U|17|19|0.13728575135574228|47.573044591771755|8.3975845532616411
        U|17|20|0.13728575135574228|43.914462510147196|2.5540696943308996
        U|17|21|0.13728575135574228|33.561272190584923|16.076722343732225
        U|17|22|0.13728575135574228|56.327204281253358|29.872467944652929
        U|17|23|0.13728575135574228|28.602145196494753|6.3424758051303058
        U|17|24|0.13728575135574228|10.385988258615832|0.088647215336492433
        U|17|25|0.13728575135574228|36.294548547602801|29.833021184989018
        U|17|26|0.13728575135574228|47.776654492002024|15.6018440447013
        U|17|27|0.13728575135574228|66.026924083322655|22.948044440572637
        U|17|28|0.13728575135574228|42.122482184036798|10.376665572297155
        V|18|1|0.098040829726499301|45.825518750820841|15.477049683455293
        V|18|2|0.098040829726499301|1.3005647773727049|3.5955670501824648
        V|18|3|0.098040829726499301|18.801653431941912|29.947209775761092
        V|18|4|0.098040829726499301|69.948179709605412|29.055452928077784
        V|18|5|0.098040829726499301|67.787209109035132|0.1424779278925874
        V|18|6|0.098040829726499301|25.702679979666364|3.4163041744982565
        V|18|7|0.098040829726499301|0.91444860886014689|22.968111039377593
        V|18|8|0.098040829726499301|30.638993868826912|19.258281018862025
        V|18|9|0.098040829726499301|51.698324341511849|1.6343096560442192
        V|18|10|0.098040829726499301|58.089506887719715|24.050271393437345
        V|18|11|0.098040829726499301|44.522110027278451|29.510193217242804
        V|18|12|0.098040829726499301|33.635660651799377|10.710378924089603
        V|18|13|0.098040829726499301|69.934846968979969|14.795445642011945
        V|18|14|0.098040829726499301|33.132216365783002|27.542859115454249
        V|18|15|0.098040829726499301|44.289053721145869|6.2607097471485353
        V|18|16|0.098040829726499301|49.221101133306277|22.63136015708946
        V|18|17|0.098040829726499301|40.201768755012935|11.930277984889768
        V|18|18|0.098040829726499301|27.999644534616071|24.632791340693657
        V|18|19|0.098040829726499301|9.267677265506828|29.928642057940696
        V|18|20|0.098040829726499301|63.076485191256914|23.042213113224456
        V|18|21|0.098040829726499301|34.465490428326369|0.3381141547456924
        V|18|22|0.098040829726499301|12.860050899623667|0.05554724900617751
        V|18|23|0.098040829726499301|32.618105887266282|15.578496941728558
        V|18|24|0.098040829726499301|59.872360964152705|0.1755622250998424
        V|18|25|0.098040829726499301|48.685658269788867|5.41672257349407
        V|18|26|0.098040829726499301|58.686280358114125|29.854202389224369
        V|18|27|0.098040829726499301|4.215101878092498|27.244762845719496
        V|18|28|0.098040829726499301|46.000977617451547|9.2288438394565553
        V|18|29|0.098040829726499301|42.758455097346086|13.731684208337857
        V|18|30|0.098040829726499301|45.233011757426567|0.065168702785838417
        V|18|31|0.098040829726499301|69.718323261222935|6.9470401167643452
        V|18|32|0.098040829726499301|49.759743854573799|18.040069932409168
        X|19|1|0.070014580526665746|47.66571328248552|13.06751350631378
        X|19|2|0.070014580526665746|0.073287597680990441|23.472984736586401
        X|19|3|0.070014580526665746|20.261814882477676|0.2006964582125324
        X|19|4|0.070014580526665746|26.476296008622281|28.173668656385139
        X|19|5|0.070014580526665746|69.960591141287964|28.479309415888984
        X|19|6|0.070014580526665746|69.188049188106518|2.9332160842245005
        X|19|7|0.070014580526665746|30.782897283539796|11.848498536816694
        X|19|8|0.070014580526665746|0.27389241425296595|3.0442199421537572
        X|19|9|0.070014580526665746|50.638505936578731|29.936044976111276
        X|19|10|0.070014580526665746|55.231275851094104|0.1900522526576722
        X|19|11|0.070014580526665746|59.934818571568933|25.772640003367389
        X|19|12|0.070014580526665746|41.171865940709267|0.19917585741898092
        X|19|13|0.070014580526665746|11.751248906015073|29.928517063540731
        X|19|14|0.070014580526665746|40.476151364087308|12.990544824171051
        X|19|15|0.070014580526665746|37.642074806559826|29.960449680205311
        X|19|16|0.070014580526665746|47.254033251668098|5.5517657421173219
        X|19|17|0.070014580526665746|48.967710567703165|21.171377093477894
        X|19|18|0.070014580526665746|31.39985046110208|21.039084824438909
        X|19|19|0.070014580526665746|69.036728600073999|17.573635615935142
        X|19|20|0.070014580526665746|31.510823338354662|0.26159558135180305
        X|19|21|0.070014580526665746|35.450360480821324|15.046397097052619
        X|19|22|0.070014580526665746|43.380653016794319|9.7019921746504352
        X|19|23|0.070014580526665746|9.730262083742085|0.50996037763187441
        X|19|24|0.070014580526665746|31.928038674948503|25.779304364869986
        X|19|25|0.070014580526665746|63.256535560869786|0.46586295461888216
        X|19|26|0.070014580526665746|48.189833380038429|25.72912453868279
        X|19|27|0.070014580526665746|46.670358599195382|16.337894037708988
        X|19|28|0.070014580526665746|20.339909377226938|29.945750539200983
        X|19|29|0.070014580526665746|5.2817435715688612|27.619231325067254
        X|19|30|0.070014580526665746|63.849813635412438|22.2611409955231
        X|19|31|0.070014580526665746|34.934976829734815|11.153152198629707
        X|19|32|0.070014580526665746|0.055347871730903525|11.910411393818332
        X|19|33|0.070014580526665746|43.206724372638824|12.641820375516584
        X|19|34|0.070014580526665746|27.960758313168689|5.8857910497674597
        X|19|35|0.070014580526665746|49.38279181050369|0.14248185252360562
        X|19|36|0.070014580526665746|30.722275681723332|17.077412890306185
        Y|20|1|0.049999999999999982|45.552978849411012|13.084555780102274
        Y|20|2|0.049999999999999982|0.093910932540893555|26.89323585935848
        Y|20|3|0.049999999999999982|20.877394819259642|0.13474432407987588
        Y|20|4|0.049999999999999982|69.847518110275274|29.308719327890266
        Y|20|5|0.049999999999999982|69.676741743087774|3.4168735726700294
        Y|20|6|0.049999999999999982|27.068038129806517|25.923120079808161
        Y|20|7|0.049999999999999982|2.2670402050018312|3.6740269537603112
        Y|20|8|0.049999999999999982|56.437303876876832|22.631861125380485
        Y|20|9|0.049999999999999982|31.683269453048705|11.887718972253426
        Y|20|10|0.049999999999999982|54.607862043380742|0.74491299755444773
        Y|20|11|0.049999999999999982|43.353699445724487|29.823026090070826
        Y|20|12|0.049999999999999982|40.134564924240109|0.080473294934589781
        Y|20|13|0.049999999999999982|69.627643537521365|15.902253511365011
        Y|20|14|0.049999999999999982|32.035495710372928|19.686516581019024
        Y|20|15|0.049999999999999982|63.270493268966675|25.56756875802456
        Y|20|16|0.049999999999999982|46.116007184982301|5.3452703279072056
        Y|20|17|0.049999999999999982|38.212263441085817|13.750686168988342
        Y|20|18|0.049999999999999982|48.493000745773315|20.050183196880425
        Y|20|19|0.049999999999999982|11.98955225944519|29.969608589351086
        Y|20|20|0.049999999999999982|11.255213880538941|0.13372991232015091
        Y|20|21|0.049999999999999982|21.582914686203001|29.816432413632615
        Y|20|22|0.049999999999999982|34.74977259635925|28.556533008054195
        Y|20|23|0.049999999999999982|32.299131727218629|0.97264843761270436
        Y|20|24|0.049999999999999982|57.266636610031128|29.964029324672598
        Y|20|25|0.049999999999999982|28.821697950363159|7.290404877179844
        Y|20|26|0.049999999999999982|62.379254102706909|0.25596652936701025
        Y|20|27|0.049999999999999982|34.414623975753784|15.823636599986322
        Y|20|28|0.049999999999999982|41.484765577316281|11.153792064092407
        Y|20|29|0.049999999999999982|48.49940485954285|27.05773963306055
        Y|20|30|0.049999999999999982|6.1554046154022224|28.43243663611451
        Y|20|31|0.049999999999999982|29.568844556808472|22.488998135885886
        Y|20|32|0.049999999999999982|49.892032766342162|3.9237413152792753
        Y|20|33|0.049999999999999982|0.24734282493591309|9.5035131996464948
        Y|20|34|0.049999999999999982|66.175559377670297|20.920210349471212
        Y|20|35|0.049999999999999982|48.120227956771849|14.708967144675201
        Y|20|36|0.049999999999999982|0.063758230209350578|19.570535503157132
        Y|20|37|0.049999999999999982|46.967487478256224|10.911009516264896
        Y|20|38|0.049999999999999982|52.381098318099973|21.156568289487133
        Y|20|39|0.049999999999999982|30.829120779037474|15.254213465527373
        Y|20|40|0.049999999999999982|35.907582998275757|11.387783043335634
        """;
    /// <summary>
    /// Copies per level, indexed by level number minus one. They add up to 245, which Validate
    /// compares with the parsed marker count; the legend prints each level's entry after an X.
    /// </summary>
    private static readonly int[] CopyCounts = [1, 1, 1, 1, 1, 2, 2, 3, 4, 5, 7, 9, 12, 16, 20, 24, 28, 32, 36, 40];
    private static readonly double ScaleDivisor = Math.Pow(StartDiameter / EndDiameter, 1.0 / (Letters.Length - 1));

    /// <summary>
    /// Works in a fixed order: parse markers, append all artwork to one Scene, validate, then
    /// render. Validate runs before either renderer, so a bad marker table or artwork outside the
    /// page throws and no document is produced. Both outputs come from the same operation list, so
    /// they hold the same shapes. The last two arguments report the marker count (245 for the
    /// embedded table) and the number of drawing operations.
    /// </summary>
    internal static CalibrationPatternDocuments Generate()
    {
        var markers = LoadMarkers();
        var scene = new Scene();
        AddTile(scene, OriginX, OriginY, markers);
        Validate(scene, markers);
        return new CalibrationPatternDocuments(
            RenderSvg(scene),
            RenderGerber(scene),
            markers.Count,
            scene.Operations.Count);
    }

    /// <summary>
    /// 5 by 7 dot-matrix glyphs, one string per row from top to bottom, with '1' marking a filled
    /// cell. MatrixText upper-cases its text first and draws any character missing here with the
    /// blank space glyph.
    /// </summary>
    private static readonly IReadOnlyDictionary<char, string[]> Font = new Dictionary<char, string[]>
    {
        ['A'] = Glyph("00100/01010/01010/10001/11111/10001/10001"), ['B'] = Glyph("11110/10001/10001/11110/10001/10001/11110"),
        ['C'] = Glyph("01111/10000/10000/10000/10000/10000/01111"), ['D'] = Glyph("11110/10001/10001/10001/10001/10001/11110"),
        ['E'] = Glyph("11111/10000/10000/11110/10000/10000/11111"), ['F'] = Glyph("11111/10000/10000/11110/10000/10000/10000"),
        ['G'] = Glyph("01111/10000/10000/10111/10001/10001/01110"), ['H'] = Glyph("10001/10001/10001/11111/10001/10001/10001"),
        ['I'] = Glyph("11111/00100/00100/00100/00100/00100/11111"), ['J'] = Glyph("00111/00010/00010/00010/00010/10010/01100"),
        ['K'] = Glyph("10001/10010/10100/11000/10100/10010/10001"), ['L'] = Glyph("10000/10000/10000/10000/10000/10000/11111"),
        ['M'] = Glyph("10001/11011/10101/10101/10001/10001/10001"), ['N'] = Glyph("10001/11001/11001/10101/10011/10011/10001"),
        ['O'] = Glyph("01110/10001/10001/10001/10001/10001/01110"), ['P'] = Glyph("11110/10001/10001/11110/10000/10000/10000"),
        ['Q'] = Glyph("01110/10001/10001/10001/10101/10010/01101"), ['R'] = Glyph("11110/10001/10001/11110/10100/10010/10001"),
        ['S'] = Glyph("01111/10000/10000/01110/00001/00001/11110"), ['T'] = Glyph("11111/00100/00100/00100/00100/00100/00100"),
        ['U'] = Glyph("10001/10001/10001/10001/10001/10001/01110"), ['V'] = Glyph("10001/10001/10001/10001/10001/01010/00100"),
        ['W'] = Glyph("10001/10001/10001/10101/10101/11011/10001"), ['X'] = Glyph("10001/10001/01010/00100/01010/10001/10001"),
        ['Y'] = Glyph("10001/10001/01010/00100/00100/00100/00100"), ['Z'] = Glyph("11111/00001/00010/00100/01000/10000/11111"),
        ['0'] = Glyph("01110/10001/10011/10101/11001/10001/01110"), ['1'] = Glyph("00100/01100/00100/00100/00100/00100/01110"),
        ['2'] = Glyph("01110/10001/00001/00010/00100/01000/11111"), ['3'] = Glyph("11110/00001/00001/01110/00001/00001/11110"),
        ['4'] = Glyph("00010/00110/01010/10010/11111/00010/00010"), ['5'] = Glyph("11111/10000/10000/11110/00001/00001/11110"),
        ['6'] = Glyph("01110/10000/10000/11110/10001/10001/01110"), ['7'] = Glyph("11111/00001/00010/00100/01000/01000/01000"),
        ['8'] = Glyph("01110/10001/10001/01110/10001/10001/01110"), ['9'] = Glyph("01110/10001/10001/01111/00001/00001/01110"),
        ['-'] = Glyph("00000/00000/00000/11111/00000/00000/00000"), ['.'] = Glyph("00000/00000/00000/00000/00000/00110/00110"),
        [':'] = Glyph("00000/00110/00110/00000/00110/00110/00000"), ['/'] = Glyph("00001/00010/00010/00100/01000/01000/10000"),
        ['='] = Glyph("00000/11111/00000/11111/00000/00000/00000"), ['|'] = Glyph("00100/00100/00100/00100/00100/00100/00100"),
        [' '] = Glyph("00000/00000/00000/00000/00000/00000/00000")
    };

    /// <summary>
    /// Splits the slash-separated list into row strings, which MatrixText reads by row and then by
    /// column.
    /// </summary>
    private static string[] Glyph(string rows) => rows.Split('/');
    private static double Diameter(int index) => StartDiameter / Math.Pow(ScaleDivisor, index);

    /// <summary>
    /// A placed marker. MarkerId is its level (1 for A to 20 for Y); it is both the value encoded
    /// in its dot ring and the CopyCounts index plus one. X and Y are relative to the field origin,
    /// not the page.
    /// </summary>
    private readonly record struct Marker(char Letter, int MarkerId, int CopyIndex, double Diameter, double X, double Y);
    private readonly record struct Candidate(double Score, double X, double Y);
    private enum OperationKind { Line, Circle, Rectangle }

    /// <summary>
    /// One drawing primitive in page millimetres. A line runs from (X1, Y1) to (X2, Y2) with Width
    /// as stroke width. A circle has its centre at (X1, Y1) and Width as diameter. A rectangle is
    /// centred at (X1, Y1) with Width and Height as its size. Clear shapes are drawn after all dark
    /// ones, in white or clear polarity, so they cut through the dark artwork beneath them.
    /// </summary>
    private readonly record struct Operation(
        OperationKind Kind,
        bool Clear,
        double X1,
        double Y1,
        double X2,
        double Y2,
        double Width,
        double Height)
    {
        /// <summary>
        /// Axis-aligned extent that Validate uses to keep every shape on the A4 page.
        /// </summary>
        internal (double MinX, double MinY, double MaxX, double MaxY) Bounds()
        {
            if (Kind == OperationKind.Line)
            {
                // Lines are padded by half the stroke width on every side, which covers the round
                // caps both renderers give them. For example, a vertical tick at x = 70 with width
                // 0.12 reaches from 69.94 to 70.06.
                var half = Width / 2.0;
                return (Math.Min(X1, X2) - half, Math.Min(Y1, Y2) - half, Math.Max(X1, X2) + half, Math.Max(Y1, Y2) + half);
            }

            var widthHalf = Width / 2.0;
            // Circles store their diameter in Width and leave Height at 0, so their half-height
            // must come from Width; rectangles use their own Height.
            var heightHalf = Kind == OperationKind.Circle ? widthHalf : Height / 2.0;
            return (X1 - widthHalf, Y1 - heightHalf, X1 + widthHalf, Y1 + heightHalf);
        }
    }

    /// <summary>
    /// Append-only collector of drawing operations, filled by AddTile and its helpers and read by
    /// Validate and both renderers. It does no clipping or merging, and the order of calls is the
    /// order shapes are emitted within each polarity group.
    /// </summary>
    private sealed class Scene
    {
        internal List<Operation> Operations { get; } = [];

        internal void Line(double x1, double y1, double x2, double y2, double width, bool clear = false) =>
            Operations.Add(new Operation(OperationKind.Line, clear, x1, y1, x2, y2, width, 0));

        /// <summary>
        /// Height stays 0 here as it does for lines, which lets Apertures give a circle and a line
        /// of the same width one shared round aperture.
        /// </summary>
        internal void Circle(double x, double y, double diameter, bool clear = false) =>
            Operations.Add(new Operation(OperationKind.Circle, clear, x, y, 0, 0, diameter, 0));

        internal void Rectangle(double x, double y, double width, double height, bool clear = false) =>
            Operations.Add(new Operation(OperationKind.Rectangle, clear, x, y, 0, 0, width, height));
    }

    /// <summary>
    /// Splits the marker table into lines and parses each field with the invariant culture, so the
    /// '.' decimal separator reads the same under any locale. Empty lines are dropped, and Trim
    /// removes surrounding whitespace, including a carriage return left by CRLF line endings. A
    /// malformed line throws (FormatException or IndexOutOfRangeException) rather than being
    /// skipped.
    /// </summary>
    private static List<Marker> LoadMarkers() => PackedMarkerData
        .Split('\n', StringSplitOptions.RemoveEmptyEntries)
        .Select(line =>
        {
            var fields = line.Trim().Split('|');
            return new Marker(
                fields[0][0],
                int.Parse(fields[1], CultureInfo.InvariantCulture),
                int.Parse(fields[2], CultureInfo.InvariantCulture),
                double.Parse(fields[3], CultureInfo.InvariantCulture),
                double.Parse(fields[4], CultureInfo.InvariantCulture),
                double.Parse(fields[5], CultureInfo.InvariantCulture));
        })
        .ToList();

    /// <summary>
    /// Encodes a 5-bit value as 9 bits in Hamming positions: data bits at 3, 5, 6, 7 and 9, and
    /// parity bits at 1, 2, 4 and 8. Position 0 of the work array is left unused. AddMarker draws
    /// one dot per 1 bit, and Validate checks that the codes for levels 1 to 20 differ pairwise in
    /// at least three places.
    /// </summary>
    private static int[] Hamming95(int value)
    {
        // Only five data positions exist, so a value above 31 could not be encoded without losing
        // bits; negative values are rejected as well.
        if (value is < 0 or > 31) throw new ArgumentOutOfRangeException(nameof(value));
        var code = new int[10];
        int[] dataPositions = [3, 5, 6, 7, 9];
        // Value bit 0 goes to position 3, bit 1 to position 5, and so on up to bit 4 at position
        // 9.
        for (var bit = 0; bit < dataPositions.Length; bit++) code[dataPositions[bit]] = (value >> bit) & 1;
        // Each parity bit is the XOR of every position whose index has that parity's bit set.
        // Zeroing it first keeps its own position from affecting the sum, and because no parity
        // position covers another, the order of the four passes does not matter. Example: value 1
        // sets position 3, giving parity 1 = 1 (covers 1, 3, 5, 7, 9), parity 2 = 1 (covers 2, 3,
        // 6, 7), parity 4 = 0 and parity 8 = 0.
        foreach (var parity in (int[])[1, 2, 4, 8])
        {
            code[parity] = 0;
            for (var position = 1; position <= 9; position++)
                if ((position & parity) != 0) code[parity] ^= code[position];
        }
        // Drops the unused slot, leaving 9 entries for positions 1 to 9; value 1 yields
        // 1,1,1,0,0,0,0,0,0.
        return code[1..];
    }

    private static double Halton(int index, int radix)
    {
        double result = 0;
        double fraction = 1;
        while (index > 0)
        {
            fraction /= radix;
            result += fraction * (index % radix);
            index /= radix;
        }
        return result;
    }

    private static List<Marker> PackMarkers()
    {
        List<Marker> markers = [new('A', 1, 1, Diameter(0), 15.0, 15.0)];
        var sample = 1;
        for (var letterIndex = 0; letterIndex < Letters.Length; letterIndex++)
        {
            var letter = Letters[letterIndex];
            var copies = CopyCounts[letterIndex];
            var diameter = Diameter(letterIndex);
            var radius = diameter / 2.0;
            var first = letterIndex == 0 ? 1 : 0;
            for (var copy = first; copy < copies; copy++)
            {
                Candidate? best = null;
                var limit = diameter >= 1.0 ? 7000 : 2200;
                for (var probe = 0; probe < limit; probe++)
                {
                    var candidateIndex = sample + probe;
                    var x = radius + Halton(candidateIndex, 2) * (PatternWidth - diameter);
                    var y = radius + Halton(candidateIndex, 3) * (PatternHeight - diameter);
                    var nearestEdge = double.PositiveInfinity;
                    var nearestSameLetter = double.PositiveInfinity;
                    var viable = true;
                    foreach (var other in markers)
                    {
                        var centreDistance = Math.Sqrt((x - other.X) * (x - other.X) + (y - other.Y) * (y - other.Y));
                        var requiredGap = Math.Max(0.02, Math.Min(0.45, Math.Min(diameter, other.Diameter) * 0.1));
                        var clearance = centreDistance - radius - other.Diameter / 2.0;
                        if (clearance < requiredGap)
                        {
                            viable = false;
                            break;
                        }
                        nearestEdge = Math.Min(nearestEdge, clearance);
                        if (other.Letter == letter) nearestSameLetter = Math.Min(nearestSameLetter, centreDistance);
                    }
                    if (!viable) continue;
                    if (double.IsPositiveInfinity(nearestSameLetter)) nearestSameLetter = Math.Sqrt(5800.0);
                    var borderDistance = Math.Min(Math.Min(x - radius, PatternWidth - radius - x), Math.Min(y - radius, PatternHeight - radius - y));
                    var score = nearestEdge + nearestSameLetter * 0.22 + borderDistance * 0.04;
                    if (best is null || score > best.Value.Score) best = new Candidate(score, x, y);
                }

                sample += limit + 37;
                if (best is null) throw new InvalidOperationException($"Unable to place {letter} copy {copy + 1}.");
                markers.Add(new Marker(letter, letterIndex + 1, copy + 1, diameter, best.Value.X, best.Value.Y));
            }
        }
        return markers;
    }

    /// <summary>
    /// Draws text as a grid of small squares, one Rectangle per '1' cell of each glyph, so neither
    /// renderer needs a font. The text's vertical centre sits at y. Anchor 'middle' centres it on
    /// x, 'end' right-aligns it at x, and any other value left-aligns it at x. Fill sets each
    /// square's side as a share of the cell: the default 0.76 leaves gaps, while 1.0 gives solid
    /// strokes.
    /// </summary>
    private static void MatrixText(Scene scene, double x, double y, string value, double height,
        string anchor = "middle", bool clear = false, double fill = 0.76)
    {
        value = value.ToUpperInvariant();
        // Seven rows fill the requested height, and each character advances six cells: five glyph
        // columns plus one blank. For example, height 1.35 gives a 0.193 mm cell and a 1.157 mm
        // advance.
        var module = height / 7.0;
        var advance = module * 6.0;
        // The gap after the last character is not counted, so "70" at height 1.35 is 2 × 1.157 -
        // 0.193 = 2.121 mm wide. Max keeps an empty string at width 0 instead of minus one cell.
        var width = Math.Max(0.0, value.Length * advance - module);
        var startX = anchor == "middle" ? x - width / 2.0 : x;
        if (anchor == "end") startX = x - width;
        for (var index = 0; index < value.Length; index++)
        {
            // A character without a glyph still takes one advance, drawn blank.
            var rows = Font.TryGetValue(value[index], out var found) ? found : Font[' '];
            for (var row = 0; row < rows.Length; row++)
                for (var column = 0; column < rows[row].Length; column++)
                {
                    if (rows[row][column] != '1') continue;
                    // Each square is centred in its cell, and the cell grid starts half the text
                    // height above y.
                    scene.Rectangle(startX + index * advance + column * module + module / 2.0,
                        y - height / 2.0 + row * module + module / 2.0, module * fill, module * fill, clear);
                }
        }
    }

    /// <summary>
    /// Adds four rulers around the 70 by 30 mm field, each a baseline with graded ticks, plus
    /// numeric labels every 10 mm and two captions. Tick positions are computed from an integer
    /// counter each time, so no rounding error builds up across the 701 top ticks.
    /// </summary>
    private static void AddPrecisionRulers(Scene scene, double originX, double originY)
    {
        // Top: 70 mm x-axis, 0.1 mm minor ticks, bold 5/10 mm marks and numbers.
        var topY = originY - 3.1;
        // The rulers stand 3.1 mm above and below the field and 3.4 mm to its sides. Even the
        // longest tick, 2.3 mm, stops short of the field edge.
        var bottomY = originY + PatternHeight + 3.1;
        var leftX = originX - 3.4;
        var rightX = originX + PatternWidth + 3.4;
        // Each baseline spans exactly the field's width or height, and the ticks below hang off it
        // toward the field.
        scene.Line(originX, topY, originX + PatternWidth, topY, 0.08);
        scene.Line(originX, bottomY, originX + PatternWidth, bottomY, 0.08);
        scene.Line(leftX, originY, leftX, originY + PatternHeight, 0.08);
        scene.Line(rightX, originY, rightX, originY + PatternHeight, 0.08);

        for (var tenth = 0; tenth <= 700; tenth++)
        {
            var x = originX + tenth / 10.0;
            // The first matching test wins, so the grades nest. Every 100th tenth (10 mm) is
            // tallest at 2.3, then come 5 mm, 1 mm and 0.5 mm marks, leaving 0.55 mm for plain 0.1
            // mm ticks. Widths follow the same grades.
            var height = tenth % 100 == 0 ? 2.3 : tenth % 50 == 0 ? 1.85 : tenth % 10 == 0 ? 1.35 : tenth % 5 == 0 ? 0.95 : 0.55;
            var width = tenth % 100 == 0 ? 0.12 : tenth % 50 == 0 ? 0.085 : tenth % 10 == 0 ? 0.06 : tenth % 5 == 0 ? 0.038 : 0.02;
            // Top ticks grow downward from the baseline toward the field.
            scene.Line(x, topY, x, topY + height, width);
            // Labels 0 to 70 sit above the baseline at each 10 mm tick; the integer division turns
            // tenth 300 into "30".
            if (tenth % 100 == 0)
                MatrixText(scene, x, topY - 1.15, (tenth / 10).ToString(CultureInfo.InvariantCulture), 1.35, "middle");
        }

        // Bottom: 70 mm, 0.5 mm minor ticks, 1/5 mm intermediate and 10 mm bold.
        for (var half = 0; half <= 140; half++)
        {
            var x = originX + half / 2.0;
            // The counter half counts 0.5 mm steps. Multiples of 20 are 10 mm marks, multiples of
            // 10 are 5 mm marks, multiples of 2 are whole millimetres, and the rest are
            // half-millimetre ticks.
            var height = half % 20 == 0 ? 2.25 : half % 10 == 0 ? 1.75 : half % 2 == 0 ? 1.25 : 0.82;
            var width = half % 20 == 0 ? 0.12 : half % 10 == 0 ? 0.085 : half % 2 == 0 ? 0.06 : 0.038;
            // Bottom ticks grow upward, again toward the field.
            scene.Line(x, bottomY, x, bottomY - height, width);
        }

        // Side rulers: 30 mm, 1 mm ticks on both sides, bold at 5/10 mm.
        for (var mm = 0; mm <= 30; mm++)
        {
            var y = originY + mm;
            // Side ticks are graded into 10 mm, 5 mm and 1 mm marks.
            var height = mm % 10 == 0 ? 2.15 : mm % 5 == 0 ? 1.6 : 1.05;
            var width = mm % 10 == 0 ? 0.12 : mm % 5 == 0 ? 0.085 : 0.06;
            // The left and right ticks both point inward from their baselines.
            scene.Line(leftX, y, leftX + height, y, width);
            scene.Line(rightX, y, rightX - height, y, width);
            // Labels 0, 10, 20 and 30 end 0.85 mm left of the left baseline, right-aligned by the
            // 'end' anchor.
            if (mm % 10 == 0)
                MatrixText(scene, leftX - 0.85, y, mm.ToString(CultureInfo.InvariantCulture), 1.25, "end");
        }
        // Both captions are centred over the field. The top one sits 3.45 mm above the top
        // baseline, clear of the 10 mm labels at 1.15 mm; the bottom one sits 2.5 mm below the
        // bottom baseline.
        MatrixText(scene, originX + PatternWidth / 2.0, topY - 3.45, "TOP RULER: 0.1 MM/DIV", 1.1);
        MatrixText(scene, originX + PatternWidth / 2.0, bottomY + 2.5, "BOTTOM RULER: 0.5 MM/DIV", 1.1);
    }

    /// <summary>
    /// Draws one marker at its page position: a dark disc, its letter cut out of it, and a ring of
    /// clear dots at 0.36 of the diameter from the centre. The ring has ten slots 36 degrees apart.
    /// The top slot holds a larger orientation dot, and slots 1 to 9 hold a small dot wherever the
    /// level code has a 1 bit. For level A (diameter 30), the letter is 13.8 mm tall, the ring
    /// radius 10.8 mm, the orientation dot 3.6 mm and each code dot 1.5 mm.
    /// </summary>
    private static void AddMarker(Scene scene, double originX, double originY, Marker marker)
    {
        var x = originX + marker.X;
        var y = originY + marker.Y;
        var diameter = marker.Diameter;
        scene.Circle(x, y, diameter);
        // A fill of 1.0 makes the letter's cells touch, so it cuts out as solid strokes rather
        // than separate squares.
        MatrixText(scene, x, y, marker.Letter.ToString(), diameter * 0.46, clear: true, fill: 1.0);
        var orbitRadius = diameter * 0.36;
        // The orientation dot sits straight above the centre on the SVG's downward y axis.
        scene.Circle(x, y - orbitRadius, diameter * 0.12, clear: true);
        var code = Hamming95(marker.MarkerId);
        for (var slot = 1; slot <= code.Length; slot++)
        {
            if (code[slot - 1] == 0) continue;
            // Slot n sits at -90 + 36n degrees, so slot 1 is at -54 and slot 9 at 234, stepping
            // clockwise on screen from the orientation dot. The -90 position itself never carries
            // a code bit.
            var angle = (-90.0 + slot * 36.0) * Math.PI / 180.0;
            // Code dots are 0.05 of the marker's diameter, the ratio held in EndDiameter; for Y
            // markers (0.05 mm) that is 0.0025 mm.
            scene.Circle(x + Math.Cos(angle) * orbitRadius, y + Math.Sin(angle) * orbitRadius, diameter * EndDiameter, clear: true);
        }
    }

    /// <summary>
    /// Lays out one complete tile around the field origin: outer frame, rulers, every marker, a
    /// two-row legend and a footer line. The legend takes the first marker of each letter in
    /// Letters order, so First throws InvalidOperationException if the marker table lacks a letter.
    /// </summary>
    private static void AddTile(Scene scene, double originX, double originY, List<Marker> markers)
    {
        // Reference/border lines intentionally sit outside all ruler ticks and glyph cells.
        var outerX = originX - 7.2;
        var outerY = originY - 8.7;
        // The frame reaches 7.2 mm beyond each side of the field, 8.7 mm above it and 23.6 - 8.7 =
        // 14.9 mm below it. With the default origin, it spans x 62.8 to 147.2 and y 124.8 to
        // 178.4.
        var outerRight = outerX + PatternWidth + 2 * 7.2;
        var outerBottom = outerY + PatternHeight + 23.6;
        scene.Line(outerX, outerY, outerRight, outerY, 0.16);
        scene.Line(outerRight, outerY, outerRight, outerBottom, 0.16);
        scene.Line(outerRight, outerBottom, outerX, outerBottom, 0.16);
        scene.Line(outerX, outerBottom, outerX, outerY, 0.16);
        AddPrecisionRulers(scene, originX, originY);

        // The origin offset is added here, so the table's coordinates stay field-relative.
        foreach (var marker in markers) AddMarker(scene, originX, originY, marker);

        var byLetter = Letters.Select(letter => markers.First(marker => marker.Letter == letter)).ToList();
        for (var row = 0; row < 2; row++)
        {
            // Ten letters per row, each written as letter, diameter to three decimals and copy
            // count, e.g. "A=30.000X1" and "Y=0.050X40". CopyCounts is indexed by MarkerId - 1.
            var text = string.Join(" ", byLetter.Skip(row * 10).Take(10)
                .Select(marker => $"{marker.Letter}={marker.Diameter.ToString("0.000", CultureInfo.InvariantCulture)}X{CopyCounts[marker.MarkerId - 1]}"));
            // Rows are 1.3 mm apart, starting 8 mm below the field and under the bottom ruler
            // caption.
            MatrixText(scene, originX + PatternWidth / 2.0, originY + PatternHeight + 8.0 + row * 1.3, text, 0.62);
        }
        // The footer line sits 12.1 mm below the field, inside the frame's bottom edge at 14.9 mm.
        MatrixText(scene, originX + PatternWidth / 2.0, originY + PatternHeight + 12.1,
            "SOLVEMEX 20-LEVEL CAL | 70 X 30 MM | 100 PERCENT", 0.82);
    }

    /// <summary>
    /// Checks the marker table, the dot codes and the finished artwork, throwing
    /// InvalidOperationException at the first failure.
    /// </summary>
    private static void Validate(Scene scene, List<Marker> markers)
    {
        // The table must hold exactly the 245 markers that CopyCounts adds up to; this check does
        // not look at which letters they are.
        if (markers.Count != CopyCounts.Sum()) throw new InvalidOperationException("Marker-copy validation failed.");
        for (var i = 0; i < markers.Count; i++)
        {
            var marker = markers[i];
            var radius = marker.Diameter / 2.0;
            // Each disc must lie inside the field. Touching an edge passes because the comparisons
            // are strict.
            if (marker.X < radius || marker.X > PatternWidth - radius || marker.Y < radius || marker.Y > PatternHeight - radius)
                throw new InvalidOperationException($"Marker {marker.Letter} is outside the ruler area.");
            for (var j = i + 1; j < markers.Count; j++)
            {
                var other = markers[j];
                var distance = Math.Sqrt(Math.Pow(marker.X - other.X, 2) + Math.Pow(marker.Y - other.Y, 2));
                // Each pair is checked once, since j starts after i. Touching discs pass, and the
                // 1e-8 mm slack keeps floating-point error on exact contact from counting as
                // overlap.
                if (distance < (marker.Diameter + other.Diameter) / 2.0 - 1e-8)
                    throw new InvalidOperationException("Calibration markers overlap.");
            }
        }
        // Every pair of level codes must differ in at least three of the nine bits, the distance a
        // Hamming code needs to correct one wrong bit. Levels 1 to 20 give 190 such pairs.
        for (var id = 1; id <= 20; id++)
        {
            var left = Hamming95(id);
            for (var other = id + 1; other <= 20; other++)
            {
                var right = Hamming95(other);
                if (left.Zip(right).Count(pair => pair.First != pair.Second) < 3)
                    throw new InvalidOperationException("Hamming code validation failed.");
            }
        }
        // Finally, every operation's padded bounds, including text squares and ruler labels, must
        // fit on the A4 page. This also keeps every Gerber coordinate non-negative.
        foreach (var operation in scene.Operations)
        {
            var (minX, minY, maxX, maxY) = operation.Bounds();
            if (minX < 0 || minY < 0 || maxX > PageWidth || maxY > PageHeight)
                throw new InvalidOperationException("Artwork extends beyond the A4 page.");
        }
    }

    private static string RenderSvg(Scene scene)
    {
        var builder = new StringBuilder();
        builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        // Giving width and height in mm with a matching viewBox makes one user unit equal one
        // millimetre, so scene coordinates are written unchanged and print at true size.
        builder.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"210.0mm\" height=\"297.0mm\" viewBox=\"0 0 210.0 297.0\">\n");
        builder.Append("<title>UM Viewer 20-level A4 single-up calibration pattern</title>\n");
        builder.Append("<desc>Vector master; print or plot at 100 percent without fit-to-page scaling.</desc>\n");
        // A white page is painted first so that the clear group, drawn in white, matches the
        // background.
        builder.Append("<rect width=\"210.0\" height=\"297.0\" fill=\"white\"/>\n");
        // Group order matters here: the clear shapes must come after the dark ones to cover them.
        AppendSvgGroup(builder, scene, clear: false, "dark-artwork", "black");
        AppendSvgGroup(builder, scene, clear: true, "clear-glyphs-and-hamming-code", "white");
        builder.Append("</svg>\n");
        return builder.ToString();
    }

    /// <summary>
    /// Writes one group holding only the operations with the given Clear flag, in scene order. The
    /// group's colour is inherited as both fill and stroke.
    /// </summary>
    private static void AppendSvgGroup(StringBuilder output, Scene scene, bool clear, string id, string colour)
    {
        output.Append($"<g id=\"{id}\" fill=\"{colour}\" stroke=\"{colour}\">\n");
        // Rectangles are stored by their centre, so their SVG x and y subtract half the width and
        // height.
        foreach (var operation in scene.Operations.Where(item => item.Clear == clear))
        {
            // Lines are strokes with round caps, which matches the padding in Bounds and the round
            // Gerber aperture. Circles and rectangles turn the stroke off, so their drawn size
            // equals Width and Height exactly.
            if (operation.Kind == OperationKind.Line)
                output.Append($"<line x1=\"{F(operation.X1)}\" y1=\"{F(operation.Y1)}\" x2=\"{F(operation.X2)}\" y2=\"{F(operation.Y2)}\" stroke-width=\"{F(operation.Width)}\" stroke-linecap=\"round\"/>\n");
            else if (operation.Kind == OperationKind.Circle)
                output.Append($"<circle cx=\"{F(operation.X1)}\" cy=\"{F(operation.Y1)}\" r=\"{F(operation.Width / 2.0)}\" stroke=\"none\"/>\n");
            else
                output.Append($"<rect x=\"{F(operation.X1 - operation.Width / 2.0)}\" y=\"{F(operation.Y1 - operation.Height / 2.0)}\" width=\"{F(operation.Width)}\" height=\"{F(operation.Height)}\" stroke=\"none\"/>\n");
        }
        output.Append("</g>\n");
    }

    /// <summary>
    /// Writes a Gerber photoplot in millimetres: aperture definitions, then all dark operations in
    /// dark polarity, then all clear ones in clear polarity, ending with M02.
    /// </summary>
    private static string RenderGerber(Scene scene)
    {
        var apertures = new Apertures();
        // A first pass registers every aperture so that all %ADD definitions are written before
        // any D-code selects one. The second CodeFor call per operation only looks the code up.
        foreach (var operation in scene.Operations) apertures.CodeFor(operation);

        var output = new StringBuilder();
        output.Append("G04 SolveMex 20-level A4 single-up calibration photoplot artwork*\n");
        output.Append("G04 Units millimetres; A=30.00 mm; Y=0.05 mm; positive polarity*\n");
        // Sets absolute coordinates with 4 integer and 6 decimal digits, millimetre units and
        // positive image polarity.
        output.Append("%FSLAX46Y46*%\n%MOMM*%\n%IPPOS*%\n");
        output.Append("%TF.GenerationSoftware,SolveMex,UMVCalibrationGenerator,2.0*%\n");
        output.Append("%TF.FileFunction,Other,CalibrationPattern*%\n%TF.FilePolarity,Positive*%\n");
        // Definitions come out in code order, from 10 upward.
        foreach (var definition in apertures.Definitions()) output.Append(definition);
        // G01 sets linear interpolation once, for every line draw that follows.
        output.Append("G01*\n");

        // -1 matches no aperture code, so the first operation emits its D-code select.
        var current = -1;
        foreach (var clear in new[] { false, true })
        {
            // %LPD% switches to dark polarity and %LPC% to clear, so clear shapes erase what was
            // drawn before them.
            output.Append(clear ? "%LPC*%\n" : "%LPD*%\n");
            foreach (var operation in scene.Operations.Where(item => item.Clear == clear))
            {
                var aperture = apertures.CodeFor(operation);
                // A select is written only when the aperture differs from the previous
                // operation's.
                if (aperture != current) { output.Append($"D{aperture}*\n"); current = aperture; }
                var x = Coordinate(operation.X1);
                var y = Coordinate(operation.Y1);
                // A line moves to its start with D02 and draws to its end with D01 using the round
                // aperture. Circles and rectangles are flashed at their centre with D03.
                if (operation.Kind == OperationKind.Line)
                    output.Append($"X{x}Y{y}D02*\nX{Coordinate(operation.X2)}Y{Coordinate(operation.Y2)}D01*\n");
                else
                    output.Append($"X{x}Y{y}D03*\n");
            }
        }
        output.Append("M02*\n");
        return output.ToString();
    }

    /// <summary>
    /// Formats with six fixed decimals in the invariant culture, for both SVG values and aperture
    /// keys, so the output does not depend on the current locale.
    /// </summary>
    private static string F(double value) => value.ToString("0.000000", CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts millimetres to the 4.6 fixed format: the value is scaled by 10^6, rounded half away
    /// from zero and padded to ten digits. So 70 becomes 0070000000 and 133.5 becomes 0133500000.
    /// </summary>
    private static string Coordinate(double value) => ((long)Math.Round(value * 1000000, MidpointRounding.AwayFromZero)).ToString("0000000000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Assigns one Gerber aperture number per distinct shape and size, in the order first seen.
    /// </summary>
    private sealed class Apertures
    {
        /// <summary>
        /// Keyed by the formatted kind and size, so sizes that are equal to six decimals share one
        /// aperture.
        /// </summary>
        private readonly Dictionary<string, (int Code, OperationKind Kind, double Width, double Height)> _items = [];

        internal int CodeFor(Operation operation)
        {
            // Lines and circles both map to a circular aperture. Since both store Height 0, a line
            // of width w and a circle of diameter w get the same code.
            var kind = operation.Kind == OperationKind.Rectangle ? OperationKind.Rectangle : OperationKind.Circle;
            var key = $"{kind}|{F(operation.Width)}|{F(operation.Height)}";
            if (!_items.TryGetValue(key, out var item))
            {
                // Codes start at 10 because Gerber reserves D-codes below 10; the n-th new key,
                // counting from zero, gets 10 + n.
                item = (10 + _items.Count, kind, operation.Width, operation.Height);
                _items.Add(key, item);
            }
            return item.Code;
        }

        /// <summary>
        /// Sorted by code because dictionary enumeration order is not guaranteed. Rectangles are
        /// defined as R with width by height, and every other shape as C with its diameter.
        /// </summary>
        internal IEnumerable<string> Definitions() => _items.Values.OrderBy(value => value.Code).Select(value =>
            value.Kind == OperationKind.Rectangle
                ? $"%ADD{value.Code}R,{F(value.Width)}X{F(value.Height)}*%\n"
                : $"%ADD{value.Code}C,{F(value.Width)}*%\n");
    }
}
