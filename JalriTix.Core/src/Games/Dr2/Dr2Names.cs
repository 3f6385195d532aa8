/*
 * Builds in-memory catalogues of DiRT Rally 2 stages and cars from two pipe-delimited text tables
 * during static initialisation, then answers lookups against them using raw telemetry values. A
 * stage lookup first keeps the stages whose length is within a tolerance, then prefers a unique
 * single-precision exact match, and finally falls back to the nearest start Z. A separate list of
 * lengths marks routes that are not stages. A car lookup filters on both engine rates and the
 * rounded gear count, and it can return several cars. When nothing matches, the fallback ids,
 * labels and signatures are formatted with the invariant culture, so they read the same under any
 * machine locale.
 */
using System.Globalization;

namespace JalriTix.Core.Games.Dr2;

/// <summary>
/// Maps DiRT Rally 2 track lengths to stage names and car engine
/// parameters to car names. Stages are matched by track length, with
/// the start Z position breaking ties between stages of equal length.
/// Cars are matched by maximum engine rate, idle engine rate and gear
/// count.
/// </summary>
public static class Dr2Names {
    /// <summary>
    /// The window is in the track length's own units and the comparison is strict, so a length
    /// exactly 0.02 away does not match. The window is wide enough to catch neighbouring
    /// single-precision values. For example, stages 305 (5717.39990234375) and 306
    /// (5717.3896484375) are about 0.01 apart, so a reading of either value matches both, and the
    /// exact-match step in Stage has to separate them.
    /// </summary>
    private const double LengthTolerance = 0.02;
    /// <summary>
    /// One window applies separately to the maximum and the idle engine rate, and both must fall
    /// inside it with a strict less-than. It does not cover gears; Cars compares the gear count for
    /// equality after rounding.
    /// </summary>
    private const double RateTolerance = 0.05;

    // Location and surface by stage id / 100.
    private static readonly Dictionary<int, (string Location, string Surface)> Locations = new() {
        [1]  = ("Hawkes Bay, New Zealand", "Gravel"),
        [2]  = ("Värmland, Sweden", "Snow"),
        [3]  = ("Powys, Wales", "Gravel"),
        [4]  = ("Łęczna County, Poland", "Gravel"),
        [5]  = ("Ribadelles, Spain", "Tarmac"),
        [6]  = ("Monaro, Australia", "Gravel"),
        [7]  = ("Baumholder, Germany", "Tarmac"),
        [8]  = ("Catamarca Province, Argentina", "Gravel"),
        [9]  = ("New England, USA", "Gravel"),
        [10] = ("Monte Carlo, Monaco", "Tarmac"),
        [11] = ("Argolis, Greece", "Gravel"),
        [12] = ("Jämsä, Finland", "Gravel"),
        [13] = ("Perth and Kinross, Scotland", "Gravel"),
    };

    // Track lengths reported for routes that are not real stages.
    private static readonly double[] NotStages = [
        1075.0989990234375, 1400.0770263671875, 1348.85400390625,
        991.1160278320312, 1064.97998046875, 951.51171875,
        1287.4329833984375, 1036.0970458984375, 1026.759033203125,
        1064.623046875, 1119.3590087890625, 1207.18798828125,
        1194.22900390625, 3601.22998046875,
    ];

    /// <summary>
    /// Static field initialisers run in textual order, so Locations and NotStages must stay
    /// declared above this line, because ParseStages reads Locations. Any malformed row or unknown
    /// location prefix throws while the type initialises, so the first use of the class fails with
    /// a type initialisation error rather than returning a partial list.
    /// </summary>
    public static readonly IReadOnlyList<Dr2Stage> AllStages = ParseStages();
    /// <summary>
    /// Built once from CarTable, in table order. Cars and CarByName both read this list, so when
    /// several rows share a name, CarByName returns the earlier one.
    /// </summary>
    public static readonly IReadOnlyList<Dr2Car> AllCars = ParseCars();

    // Columns: id|name|trackLength|startZ
    private const string StageTable = """
        100|Te Awanga Forward|11507.4404296875|-4415.01025390625
        101|Waimarama Point Forward|16057.8505859375|2892.6748046875
        102|Ocean Beach|11437.0703125|1788.5035400390625
        103|Waimarama Point Reverse|15844.529296875|2074.9248046875
        104|Elsthorpe Sprint Forward|7137.81005859375|2893.062744140625
        105|Te Awanga Sprint Forward|4799.84033203125|-4415.01025390625
        106|Ocean Beach Sprint Forward|6624.0302734375|1788.5035400390625
        107|Waimarama Sprint Forward|8807.490234375|2074.85498046875
        108|Waimarama Sprint Reverse|8733.98046875|5268.06494140625
        109|Ocean Beach Sprint Reverse|6584.10009765625|-1950.1280517578125
        110|Te Awanga Sprint Reverse|4688.52978515625|-2004.3233642578125
        111|Elsthorpe Sprint Reverse|6643.490234375|5161.2197265625
        200|Älgsjön|7055.9501953125|-1618.4476318359375
        201|Östra Hinnsjön|4911.68017578125|-1742.0498046875
        202|Stor-jangen Sprint|6666.89013671875|-2143.403076171875
        203|Stor-jangen Sprint Reverse|6693.43994140625|563.3468017578125
        204|Björklangen|4931.990234375|-5101.59619140625
        205|Ransbysäter|11922.6201171875|-4328.87158203125
        206|Hamra|12123.740234375|2697.36279296875
        207|Lysvik|12123.5908203125|-5101.78369140625
        208|Norraskoga|11503.490234375|562.8009033203125
        209|Älgsjön Sprint|5248.35986328125|-4328.87158203125
        210|Elgsjön|7058.47998046875|2696.98291015625
        211|Skogsrallyt|4804.0302734375|-2143.44384765625
        300|Pant Mawr Reverse|4821.64990234375|2047.56201171875
        301|Bidno Moorland|4960.06005859375|1924.06884765625
        302|Bidno Moorland Reverse|5165.96044921875|2481.105224609375
        303|River Severn Valley|11435.5107421875|-557.0780029296875
        304|Bronfelen|11435.5400390625|169.15403747558594
        305|Fferm Wynt|5717.39990234375|-557.11328125
        306|Fferm Wynt Reverse|5717.3896484375|-22.597640991210938
        307|Dyffryn Afon|5718.099609375|-23.46375274658203
        308|Dyffryn Afon Reverse|5718.10009765625|169.0966033935547
        309|Sweet Lamb|9911.66015625|2220.982177734375
        310|Geufron Forest|10063.6005859375|2481.169677734375
        311|Pant Mawr|4788.669921875|2221.004150390625
        400|Borysik|9194.3203125|7393.10205078125
        401|Zaróbka|16475.009765625|4674.81787109375
        402|Zagórze|16615.0|1972.2744140625
        403|Kopina|7840.1796875|4674.8505859375
        404|Marynka|9254.900390625|1972.655029296875
        405|Czarny Las|6622.080078125|4644.47900390625
        406|Lejno|6698.81005859375|-3314.945556640625
        407|Józefin|8159.81982421875|7583.14111328125
        408|Jagodno|6655.5400390625|-402.5574951171875
        409|Zienki|13180.3798828125|-3314.868408203125
        410|Jezioro Rotcze|13295.6796875|4644.48193359375
        411|Jezioro Lukie|6437.80029296875|-396.3538513183594
        500|Comienzo de Bellriu|14348.3603515625|190.2432861328125
        501|Descenso por carretera|4562.80029296875|-2326.102783203125
        502|Viñedos Dardenyà inversa|6194.7099609375|-2979.6708984375
        503|Viñedos Dardenyà|6547.39990234375|-2001.9224853515625
        504|Viñedos dentro del valle Parra|6815.4501953125|-2404.659423828125
        505|Camino a Centenera|10584.6796875|-2001.93310546875
        506|Ascenso bosque Montverd|7297.27001953125|2593.37646484375
        507|Final de Bellriu|13164.330078125|-2404.716552734375
        508|Subida por carretera|4380.740234375|-3003.61083984375
        509|Salida desde Montverd|6143.5703125|2607.35400390625
        510|Ascenso por valle el Gualet|7005.68994140625|190.19236755371094
        511|Centenera|10568.4296875|-2326.286865234375
        600|Mount Kaye Pass|13304.1201171875|2242.036865234375
        601|Yambulla Mountain Descent|6221.490234375|-2353.200439453125
        602|Mount Kaye Pass Reverse|13301.109375|-2353.1884765625
        603|Taylor Farm Sprint|7007.02001953125|-1261.5372314453125
        604|Chandlers Creek|12341.25|2065.60888671875
        605|Rockton Plains|6951.15966796875|2224.94921875
        606|Yambulla Mountain Ascent|6398.90966796875|2519.379150390625
        607|Rockton Plains Reverse|7116.14990234375|2456.95458984375
        608|Chandlers Creek Reverse|12305.0400390625|-1279.528564453125
        609|Noorinbee Ridge Ascent|5277.02978515625|2050.32373046875
        610|Bondi Forest|7052.2998046875|-604.4165649414062
        611|Noorinbee Ridge Descent|5236.91015625|-564.4724731445312
        700|Frauenberg|11551.16015625|539.3903198242188
        701|Innerer Feld-Sprint (umgekehrt)|4937.85009765625|656.4170532226562
        702|Kreuzungsring|6121.8701171875|-718.7255249023438
        703|Verbundsring Reverse|5550.85009765625|657.0391235351562
        704|Verbundsring|5855.6796875|513.0369873046875
        705|Hammerstein|10805.23046875|513.0381469726562
        706|Innerer Feld-Sprint|5129.0400390625|814.1966552734375
        707|Ruschberg|10699.9599609375|813.9644165039062
        708|Waldabstieg|5882.1796875|-948.1590576171875
        709|Oberstein|11487.189453125|-2661.260986328125
        710|Kreuzungsring Reverse|5666.25|539.3837890625
        711|Waldaufstieg|5361.90966796875|-2668.8408203125
        800|San Isidro|4171.5|-3227.052001953125
        801|Valle de los puentes|7667.31982421875|131.24305725097656
        802|Las Juntas|8256.8603515625|2581.4658203125
        803|Camino de acantilados y rocas|5303.7900390625|2581.419189453125
        804|Camino de acantilados y rocas inverso|5294.81982421875|1379.3668212890625
        805|Camino a Coneta|4082.2998046875|-1864.53857421875
        806|El Rodeo|2845.6298828125|205.79042053222656
        807|La Merced|2779.489990234375|1344.740478515625
        808|Huillaprima|3494.010009765625|-1876.92578125
        809|Camino a La Puerta|8265.9501953125|205.77462768554688
        810|Valle de los puentes a la inversa|7929.18994140625|-3223.035400390625
        811|Miraflores|3353.0400390625|131.09925842285156
        900|Tolt Valley Sprint Forward|6575.8701171875|-408.7677917480469
        901|Beaver Creek Trail Forward|12856.66015625|519.74462890625
        902|Fuller Mountain Ascent|6468.2998046875|2768.20947265625
        903|Hancock Creek Burst|6701.61962890625|1521.3895263671875
        904|Hancock Hill Sprint Reverse|6109.5400390625|-353.2311096191406
        905|North Fork Pass|12228.830078125|1521.4326171875
        906|Beaver Creek Trail Reverse|12765.919921875|-4618.1796875
        907|Tolt Valley Sprint Reverse|6604.0302734375|-4618.16796875
        908|Hancock Hill Sprint Forward|6229.10986328125|519.571533203125
        909|North Fork Pass Reverse|12276.1201171875|27.196266174316406
        910|Fuller Mountain Descent|6488.330078125|27.112668991088867
        911|Fury Lake Depart|6681.60986328125|2951.18115234375
        1000|Route de Turini|10805.220703125|1276.76611328125
        1001|Vallée descendante|10866.8603515625|-2344.705810546875
        1002|Col de Turini – Sprint en descente|4730.02001953125|283.7648620605469
        1003|Col de Turini – Sprint en montée|4729.5400390625|-197.3816375732422
        1004|Col de Turini – Descente|5175.91015625|-131.84573364257812
        1005|Gordolon – Courte montée|5175.91015625|-467.3677062988281
        1006|Route de Turini (Descente)|4015.35986328125|-991.9784545898438
        1007|Approche du Col de Turini – Montée|3952.150146484375|1276.780517578125
        1008|Pra d'Alart|9831.4501953125|-467.483154296875
        1009|Col de Turini – Départ|9832.0205078125|283.4727478027344
        1010|Route de Turini (Montée)|6843.3203125|-991.945068359375
        1011|Col de Turini – Départ en descente|6846.830078125|-2344.592529296875
        1100|Ampelonas Ormi|4860.1904296875|91.54808044433594
        1101|Anodou Farmakas|9666.5|-2033.0767822265625
        1102|Kathodo Leontiou|9665.990234375|457.1891784667969
        1103|Pomona Ékrixi|5086.830078125|-2033.0767822265625
        1104|Koryfi Dafni|4582.009765625|164.40521240234375
        1105|Fourkéta Kourva|4515.39990234375|457.18927001953125
        1106|Perasma Platani|10487.060546875|504.3974609375
        1107|Tsiristra Théa|10357.8798828125|-3672.5810546875
        1108|Ourea Spevsi|5739.099609375|504.3973693847656
        1109|Ypsona tou Dasos|5383.009765625|-2277.10986328125
        1110|Abies Koiláda|6888.39990234375|-1584.236083984375
        1111|Pedines Epidaxi|6595.31005859375|-3672.58154296875
        1200|Kailajärvi|7515.40966796875|39.52613830566406
        1201|Paskuri|7461.65966796875|881.0377197265625
        1202|Naarajärvi|7310.5400390625|846.68701171875
        1203|Jyrkysjärvi|7340.3798828125|-192.40794372558594
        1204|Kakaristo|16205.1904296875|3751.42236328125
        1205|Pitkäjärvi|16205.259765625|833.2575073242188
        1206|Iso Oksjärvi|8042.5205078125|3751.42236328125
        1207|Oksala|8057.52978515625|-3270.775390625
        1208|Kotajärvi|8147.560546875|-3263.315185546875
        1209|Järvenkylä|8147.419921875|833.2575073242188
        1210|Kontinjärvi|14929.7998046875|39.52613067626953
        1211|Hämelahti|14866.08984375|-192.407958984375
        1300|South Morningside|12583.41015625|-1157.8094482421875
        1301|South Morningside Reverse|12670.58984375|-1657.54736328125
        1302|Old Butterstone Muir|5822.77001953125|-1157.8094482421875
        1303|Rosebank Farm|7144.69970703125|-1657.54736328125
        1304|Rosebank Farm Reverse|6967.89990234375|3383.734130859375
        1305|Old Butterstone Muir Reverse|5659.8203125|3338.64306640625
        1306|Newhouse Bridge|12857.0703125|1386.6217041015625
        1307|Newhouse Bridge Reverse|12969.2109375|-403.2851867675781
        1308|Glencastle Farm|5245.4501953125|1386.62158203125
        1309|Annbank Station|7703.72021484375|-403.28497314453125
        1310|Annbank Station Reverse|7587.64013671875|-1838.8472900390625
        1311|Glencastle Farm Reverse|5238.43994140625|-1860.947021484375
        """;

    // Columns: id|name|class|drive|gearbox|flag|flag|maxEngineRate|idleEngineRate|gears
    private const string CarTable = """
        100|Mini Cooper S|H1 (FWD)|FWD|H-pattern|1|1|733.03826904296875|83.77580261230469|4
        101|Citroën DS 21|H1 (FWD)|FWD|H-pattern|1|1|628.31854248046875|104.71975708007812|4
        102|Lancia Fulvia HF|H1 (FWD)|FWD|H-pattern|1|1|680.678466796875|99.48377227783203|4
        200|Volkswagen Golf GTI 16V|H2 (FWD)|FWD|H-pattern|1|1|785.398193359375|94.24777984619141|5
        201|Peugeot 205 GTI|H2 (FWD)|FWD|H-pattern|1|1|733.03826904296875|125.66371154785156|5
        300|Ford Escort Mk II|H2 (RWD)|RWD|H-pattern|1|1|994.8377075195312|125.66371154785156|5
        301|Renault Alpine A110 1600 S|H2 (RWD)|RWD|H-pattern|1|1|837.758056640625|167.55160522460938|5
        302|Fiat 131 Abarth Rally|H2 (RWD)|RWD|H-pattern|1|1|837.758056640625|178.02359008789062|5
        303|Opel Kadett C GT/E|H2 (RWD)|RWD|H-pattern|1|1|942.477783203125|157.07963562011719|5
        400|BMW E30 Evo Rally|H3 (RWD)|RWD|H-pattern|1|1|932.005859375|115.19173431396484|6
        401|Opel Ascona 400|H3 (RWD)|RWD|H-pattern|1|1|785.398193359375|136.13568115234375|5
        402|Lancia Stratos|H3 (RWD)|RWD|H-pattern|1|1|890.1179809570312|104.71975708007812|5
        403|Renault 5 Turbo|H3 (RWD)|RWD|H-pattern|1|1|837.758056640625|151.84365844726562|5
        404|Datsun 240Z|H3 (RWD)|RWD|H-pattern|1|1|779.7432861328125|80.42477416992188|5
        405|Ford Sierra Cosworth RS500|H3 (RWD)|RWD|H-pattern|1|1|785.398193359375|115.19173431396484|5
        500|Lancia 037 Evo 2|Group B (RWD)|RWD|H-pattern|1|1|890.1179809570312|125.66371154785156|5
        501|Opel Manta 400|Group B (RWD)|RWD|H-pattern|1|1|816.81414794921875|146.607666015625|5
        502|BMW M1 Procar Rally|Group B (RWD)|RWD|H-pattern|1|1|968.6577758789062|157.07963562011719|5
        503|Porsche 911 SC RS|Group B (RWD)|RWD|H-pattern|1|1|837.758056640625|136.13568115234375|5
        600|Audi Sport quattro S1 E2|Group B (4WD)|4WD|H-pattern|0|1|942.477783203125|136.13568115234375|5
        601|Peugeot 205 T16 Evo 2|Group B (4WD)|4WD|H-pattern|0|1|837.758056640625|209.43951416015625|5
        602|Lancia Delta S4|Group B (4WD)|4WD|H-pattern|0|1|890.1179809570312|167.55160522460938|5
        603|Ford RS200|Group B (4WD)|4WD|H-pattern|0|1|942.477783203125|125.66371154785156|5
        604|MG Metro 6R4|Group B (4WD)|4WD|H-pattern|0|1|994.8377075195312|109.95574188232422|5
        700|Ford Fiesta R2|R2|FWD|Sequential|1|0|816.81414794921875|157.07963562011719|5
        701|Opel Adam R2|R2|FWD|Sequential|1|0|905.825927734375|178.02359008789062|5
        702|Peugeot 208 R2|R2|FWD|Sequential|1|0|890.1179809570312|167.55160522460938|5
        800|Mitsubishi Lancer Evolution VI|Group A|4WD|H-pattern|1|0|733.03826904296875|146.607666015625|6
        801|Subaru Impreza 1995|Group A|4WD|Sequential|1|0|733.03826904296875|115.19173431396484|6
        802|Lancia Delta HF Integrale|Group A|4WD|H-pattern|1|1|785.398193359375|104.71975708007812|6
        803|Ford Escort RS Cosworth|Group A|4WD|H-pattern|1|0|733.03826904296875|146.607666015625|7
        804|Subaru Legacy RS|Group A|4WD|H-pattern|1|0|791.1577758789062|202.4232940673828|6
        900|Subaru Impreza WRX STI NR4|NR4/R4|4WD|H-pattern|1|0|837.758056640625|178.02359008789062|5
        901|Mitsubishi Lancer Evolution X|NR4/R4|4WD|H-pattern|1|0|785.398193359375|178.02359008789062|5
        1000|Citroën C4 Rally|Up to 2000cc (4WD)|4WD|Paddles|1|0|774.92620849609375|188.49555969238281|6
        1001|Škoda Fabia Rally|Up to 2000cc (4WD)|4WD|Paddles|1|0|774.92620849609375|178.02359008789062|6
        1002|Ford Focus RS Rally 2007|Up to 2000cc (4WD)|4WD|Paddles|1|0|769.69024658203125|186.92477416992188|5
        1003|Subaru Impreza 2008|Up to 2000cc (4WD)|4WD|Paddles|1|0|785.398193359375|219.91148376464844|6
        1004|Ford Focus RS Rally 2001|Up to 2000cc (4WD)|4WD|Sequential|1|0|785.398193359375|178.02359008789062|6
        1005|Subaru Impreza 2001|Up to 2000cc (4WD)|4WD|Paddles|1|0|837.758056640625|204.2035369873047|6
        1006|Peugeot 206 Rally|Up to 2000cc (4WD)|4WD|Paddles|1|0|680.678466796875|157.0796356201172|5
        1007|Subaru Impreza S4 Rally|Up to 2000cc (4WD)|4WD|H-pattern|1|0|816.8141479492188|207.34512329101562|6
        1100|Ford Fiesta R5|R5|4WD|Sequential|1|0|774.92620849609375|188.49555969238281|5
        1101|Peugeot 208 T16 R5|R5|4WD|Sequential|1|0|785.398193359375|178.02359008789062|5
        1102|Mitsubishi Space Star R5|R5|4WD|Sequential|1|0|837.758056640625|219.91148376464844|5
        1103|Škoda Fabia R5|R5|4WD|Sequential|1|0|774.92620849609375|178.02359008789062|5
        1104|Volkswagen Polo GTI R5|R5|4WD|Sequential|1|0|774.92620849609375|178.02359008789062|5
        1105|Citroën C3 R5|R5|4WD|Sequential|1|0|743.51031494140625|185.87757873535156|5
        1106|Ford Fiesta R5 MKII|R5|4WD|Sequential|1|0|774.9262084960938|183.2595672607422|5
        1200|Porsche 911 RGT Rally Spec|Rally GT|RWD|Sequential|1|0|942.477783203125|188.4955596923828|6
        1201|BMW M2 Competition|Rally GT|RWD|Sequential|1|0|733.03826904296875|146.607666015625|6
        1202|Chevrolet Camaro GT4.R|Rally GT|RWD|Sequential|1|0|759.21820068359375|178.02359008789062|6
        1203|Aston Martin V8 Vantage GT4|Rally GT|RWD|Sequential|1|0|733.03826904296875|104.71975708007812|6
        1204|Ford Mustang GT4|Rally GT|RWD|Sequential|1|0|863.9380493164062|146.607666015625|6
        1300|Peugeot 306 Maxi|F2 Kit Car|FWD|Sequential|1|0|1151.9173583984375|198.96754455566406|6
        1301|Seat Ibiza Kit Car|F2 Kit Car|FWD|Sequential|1|0|942.477783203125|136.13568115234375|6
        1302|Volkswagen Golf Kitcar|F2 Kit Car|FWD|Sequential|1|0|942.477783203125|125.66371154785156|6
        """;

    /// <summary>
    /// Each table line becomes one array of column strings. TrimEntries strips the leading
    /// indentation and any trailing carriage return, so CRLF line endings do not leave a '\r' on
    /// the last column. RemoveEmptyEntries drops blank lines. Because '|' is the column separator,
    /// no name in either table may contain it.
    /// </summary>
    private static IEnumerable<string[]> Rows(string table) =>
        table.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('|'));

    /// <summary>
    /// The invariant culture makes '.' the decimal separator on every machine, so a locale that
    /// uses ',' cannot misread the table values. Text that is not a number throws a
    /// FormatException, which surfaces while the catalogue is being built.
    /// </summary>
    private static double Number(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Stage ids encode their location. The row order of the table is kept in AllStages, and that
    /// order decides which stage MinBy returns when two start-Z distances tie.
    /// </summary>
    private static List<Dr2Stage> ParseStages() => Rows(StageTable).Select(f => {
        // The id must be an integer; the location comes from it on the next line.
        int id = int.Parse(f[0], CultureInfo.InvariantCulture);
        // Integer division picks the location key. For example, 1305 / 100 = 13 maps to the
        // Scotland entry, and 100 / 100 = 1 maps to the first entry. An id whose prefix has no
        // entry in Locations throws a KeyNotFoundException here.
        var (location, surface) = Locations[id / 100];
        // Columns 2 and 3 become the length and the start Z that Stage later compares against
        // telemetry.
        return new Dr2Stage(id, f[1], location, surface, Number(f[2]), Number(f[3]));
    }).ToList();

    /// <summary>
    /// The columns are passed in table order. Each of the two flag columns becomes true only for
    /// the exact text "1"; any other text, including "0" or a typo, becomes false without raising
    /// an error. The gear column must be an integer, unlike the rate columns.
    /// </summary>
    private static List<Dr2Car> ParseCars() => Rows(CarTable).Select(f => new Dr2Car(
        int.Parse(f[0], CultureInfo.InvariantCulture), f[1], f[2], f[3], f[4], f[5] == "1", f[6] == "1",
        Number(f[7]), Number(f[8]), int.Parse(f[9], CultureInfo.InvariantCulture))).ToList();

    /// <summary>True if the track length is one known not to be a real stage.</summary>
    public static bool IsNotAStage(double trackLength) =>
        NotStages.Any(l => Math.Abs(l - trackLength) < LengthTolerance);

    /// <summary>
    /// Catalogue stage for this track, or null if the length matches
    /// nothing or several stages match and no start position is known.
    /// Stages of equal length are told apart by the start Z position.
    /// </summary>
    public static Dr2Stage Stage(double trackLength, double? startZ) {
        // This collects every stage within tolerance, not just the nearest one, so the steps that
        // follow can settle close or identical lengths.
        var matches = AllStages.Where(s => Math.Abs(s.Length - trackLength) < LengthTolerance).ToList();
        // An empty result means the length is not in the catalogue. UnknownStage can then build a
        // stand-alone id and label.
        if (matches.Count == 0) return null;
        // A single candidate is returned even when its length is not an exact match and whatever
        // startZ holds.
        if (matches.Count == 1) return matches[0];
        // A single exact (single-precision) length match wins.
        var exact = matches.Where(s => (float)s.Length == (float)trackLength).ToList();
        // Stages 307 (5718.099609375) and 308 (5718.10009765625) are adjacent single-precision
        // values that both lie within tolerance. A reading of 5718.10009765625 casts exactly onto
        // 308's value only, so 308 is returned without any start position.
        if (exact.Count == 1) return exact[0];
        // Without a start position the match stays ambiguous.
        if (startZ is not { } z) return null;
        // Pick the stage whose start Z is nearest, among the exact
        // matches if there are any.
        var pool = exact.Count > 0 ? exact : matches;
        // Only two or more candidates reach this point. Stages 1004 and 1005 have the identical
        // length 5175.91015625, so both are exact and the pool keeps both. With z = -200 the
        // distances are about 68.2 for 1004 (start Z -131.85) and 267.4 for 1005 (-467.37), so
        // 1004 is returned. MinBy returns the earlier candidate in table order when distances are
        // equal.
        return pool.MinBy(s => Math.Abs(s.StartZ - z));
    }

    /// <summary>
    /// Id and name for an unknown stage: <c>dr2:len:</c> plus the
    /// length in centimetres, and the length in km in the label.
    /// </summary>
    public static (string Id, string Name) UnknownStage(double trackLength) => (
        $"dr2:len:{Math.Round(trackLength * 100).ToString(CultureInfo.InvariantCulture)}",
        $"Unknown stage ({(trackLength / 1000.0).ToString("0.00", CultureInfo.InvariantCulture)} km)");

    /// <summary>Catalogue cars whose engine data is within tolerance of these parameters.</summary>
    public static IReadOnlyList<Dr2Car> Cars(double maxEngineRate, double idleEngineRate, double gears) =>
        AllCars.Where(c => Math.Abs(c.MaxEngineRate - maxEngineRate) < RateTolerance &&
                           Math.Abs(c.IdleEngineRate - idleEngineRate) < RateTolerance && c.Gears == (int)Math.Round(gears)).ToList();

    /// <summary>Signature of the car's engine parameters: max rate / idle rate / gears.</summary>
    public static string Signature(double maxEngineRate, double idleEngineRate, double gears) =>
        $"{maxEngineRate.ToString("0.00", CultureInfo.InvariantCulture)}/{idleEngineRate.ToString("0.00", CultureInfo.InvariantCulture)}/{Math.Round(gears).ToString("0", CultureInfo.InvariantCulture)}";

    /// <summary>
    /// The integer gear count widens to double and goes through the same formatting as the
    /// raw-value overload. A catalogue car therefore yields a string in the same format as one
    /// built from telemetry, for example "733.04/83.78/4" for car 100 with its rates rounded to two
    /// decimals.
    /// </summary>
    public static string Signature(Dr2Car car) => Signature(car.MaxEngineRate, car.IdleEngineRate, car.Gears);

    /// <summary>
    /// Descriptive name for an unrecognised car: the maximum engine
    /// rate converted to rpm and rounded to the nearest 50, plus the
    /// number of gears.
    /// </summary>
    public static string UnknownCar(double maxEngineRate, double gears) {
        // Math.Round uses round-half-to-even by default, so an exact midpoint rounds towards an
        // even multiple of 50. A product of 7012 gives 140.24, which rounds to 140 and yields
        // 7000. A product of 7025 gives exactly 140.5, which also rounds to 140 and yields 7000,
        // while 7075 gives 141.5, which rounds to 142 and yields 7100. The gear count in the label
        // is rounded the same way.
        double rpm = Math.Round(maxEngineRate * Dr2Packet.RpmPerRadS / 50.0) * 50.0;
        return $"Unknown car ({rpm.ToString("0", CultureInfo.InvariantCulture)} rpm, {Math.Round(gears).ToString("0", CultureInfo.InvariantCulture)} gears)";
    }

    /// <summary>Catalogue car by exact name, or null.</summary>
    public static Dr2Car CarByName(string name) => AllCars.FirstOrDefault(c => c.Name == name);
}
