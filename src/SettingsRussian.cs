/*
 * Supplies Russian text for the settings window, answering lookups by string id through the
 * delegate that Words returns. The delegate answers only for the language "Russian" and a non-null
 * id. Say splits the id at its first slash into a kind and the rest: "title" and "description" ids
 * carry a section and a key, "page" ids carry a page name, and any other id is looked up whole
 * among tabs, groups, options and axis names. Per-weather and per-sky-type tuning entries are
 * composed from the Knobs, Types, Weathers and Biomes tables plus the biome list the tuning config
 * reports, while fixed settings come from the Settings table. An unknown id yields null, except on
 * pages, where the English text comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeatherOverhaul
{
    /// <summary>
    /// The settings window in Russian: tabs, group headings, option values and this mod's
    /// own explanations, keyed by their English names. Other languages get no text from here.
    /// </summary>
    internal static class SettingsRussian
    {
        /// <summary>
        /// The Russian text for a settings-window id, or null for another language or an unknown id.
        /// The weathers' explanations are built with the weather list in WeatherTuningConfig.
        /// </summary>
        internal static Func<string, string, string> Words(WeatherTuningConfig tuning)
        {
            // The returned delegate captures tuning, so weather explanations use the biome lists
            // of the config passed here, read each time an id is asked for. Tuning may be null:
            // weather descriptions then leave out the biome names and only mark the entry as a
            // game weather.
            return (language, id) =>
            {
                // The language comparison is exact and case-sensitive, so any other spelling of
                // the language name gets null, the same as every other language. A null id is
                // screened here because Say calls IndexOf on it.
                if (language != "Russian" || id == null)
                {
                    return null;
                }
                return Say(tuning, id);
            };
        }

        private static string Say(WeatherTuningConfig tuning, string id)
        {
            // Only the first slash separates the kind from the text, and later slashes stay in the
            // text. For example, "title/Sky/Enabled" gives kind "title" and text "Sky/Enabled". An
            // id with no slash at all has no kind and gets null.
            int slash = id.IndexOf('/');
            if (slash < 0)
            {
                return null;
            }
            string kind = id.Substring(0, slash), text = id.Substring(slash + 1);
            switch (kind)
            {
                // Titles and descriptions share one path. The only differences are the flag kind
                // == "title" passed to Tuned and which half of the Settings tuple is picked below.
                case "title":
                case "description":
                {
                    // Title and description ids need a second slash between the section and the
                    // key; an id like "title/Enabled" gets null. Only this slash is used, so the
                    // key may contain further slashes. Example: "description/Weathers/Rain -
                    // Light" splits into section "Weathers" and key "Rain - Light".
                    int cut = text.IndexOf('/');
                    if (cut < 0)
                    {
                        return null;
                    }
                    string section = text.Substring(0, cut), key = text.Substring(cut + 1);
                    // Composed tuning text takes precedence over the fixed table. Tuned returns
                    // null for every section other than Weathers and Sky types, and for keys it
                    // cannot parse, which lets those ids fall through to the Settings lookup.
                    string tuned = Tuned(tuning, kind == "title", section, key);
                    if (tuned != null)
                    {
                        return tuned;
                    }
                    // The table key is rebuilt as section + "/" + key, the same "Section/Key" form
                    // the Settings entries use. The tuple half is chosen by kind: Item1 is the
                    // short title and Item2 the explanation. A key absent from the table gives
                    // null. Example: "title/Sky/Clouds" finds "Sky/Clouds" and returns its Item1.
                    return Settings.TryGetValue(section + "/" + key, out var entry)
                        ? (kind == "title" ? entry.Item1 : entry.Item2)
                        : null;
                }
                // Page never returns null, so every page id gets some text, even if it is only the
                // English input.
                case "page":
                    return Page(text);
                default:
                    // Any other kind is looked up with the whole id, prefix included, so "tab/Sky"
                    // or "option/Low" match Words_ entries directly and the kind itself is never
                    // checked. An unknown id gives null. Words_ holds two keys for the same
                    // option, with and without a backslash before the apostrophe, so either form
                    // of that id resolves to the same text.
                    return Words_.TryGetValue(id, out var word) ? word : null;
            }
        }

        /// <summary>
        /// Translates a game weather name. It returns the name itself when the table has no entry,
        /// so a weather unknown here still gets a label in titles and descriptions.
        /// </summary>
        private static string Weather(string name) => Weathers.TryGetValue(name, out var w) ? w : name;

        /// <summary>
        /// Trims before the lookup so that names taken from a comma-separated list such as
        /// "Meadows, Swamp" match despite the space after each comma. The Biomes table compares
        /// ignoring case, and holds both spaced and unspaced spellings for two of the biomes, so
        /// "swamp", "Ash lands" and "Ashlands" all resolve. Unknown names come back trimmed but
        /// untranslated.
        /// </summary>
        private static string Biome(string name) => Biomes.TryGetValue(name.Trim(), out var b) ? b : name.Trim();

        /// <summary>
        /// Translates each name through Biome and joins the results with a comma and a space,
        /// keeping the input order. An empty sequence gives an empty string.
        /// </summary>
        private static string BiomeList(IEnumerable<string> biomes) => string.Join(", ", biomes.Select(Biome));

        /// <summary>The weather or sky type a tuning's window says, and what it shows: a base weather says its game biomes.</summary>
        private static string Tuned(WeatherTuningConfig tuning, bool title, string section, string key)
        {
            // Only the two tuning sections are composed here. The flag records which of them this
            // is, because it decides both where the owner's name comes from and which wording the
            // explanation uses.
            bool types = section == "Sky types";
            if (!types && section != "Weathers")
            {
                return null;
            }
            // Broken days is a single setting inside the Sky types section rather than a per-type
            // tuning, so it is handed back to Say, which finds "Sky types/Broken days" in the
            // Settings table.
            if (types && key == "Broken days")
            {
                return null;
            }
            // A tuning key has the form "<name> - <knob>". The match includes the separator, so
            // "Light" and "Light tint" cannot be confused: "Rain - Light tint" ends with " - Light
            // tint" but not with " - Light". A key with no known knob suffix returns null and
            // falls through to Settings.
            string knob = Knobs.Keys.FirstOrDefault(k => key.EndsWith(" - " + k, StringComparison.Ordinal));
            if (knob == null)
            {
                return null;
            }
            // Strips the knob and its three-character separator " - ". Example: "Rain - Cloud
            // cover" has 18 characters and the knob has 11, so the name is the first 18 - 11 - 3 =
            // 4 characters, "Rain".
            string name = key.Substring(0, key.Length - knob.Length - 3);
            // What is the short Russian name used in titles. Owner is the longer phrase that opens
            // each explanation and says what the tuning applies to.
            string what, owner;
            if (types)
            {
                // A sky-type name missing from Types has no translation, so null is returned and
                // Say falls back to the Settings table for that key.
                if (!Types.TryGetValue(name, out var t))
                {
                    return null;
                }
                what = t.Item1;
                // For a sky type, the owner appends what the type covers in parentheses. For
                // example, "Snow" gives Снег followed by its Types description in parentheses.
                owner = t.Item1 + " (" + t.Item2 + ")";
            }
            else
            {
                // Unlike sky types, unknown weather names are not rejected: they keep their
                // English form. As a result, every weather key with a known knob suffix gets
                // composed text.
                what = Weather(name);
                // The null-conditional lets a null tuning through. BiomesOf is asked for this
                // weather's biomes; a null or empty answer drops the list, leaving only the
                // game-weather marker in the owner phrase. With two biomes, the phrase lists both
                // translated names after the marker, separated by a comma.
                var biomes = tuning?.BiomesOf(name);
                owner = biomes != null && biomes.Count > 0 ? what + " (погода игры: " + BiomeList(biomes) + ")" : what + " (погода игры)";
            }
            // Titles need only the name and the knob. Example: "Rain - Cloud cover" in Weathers
            // becomes the Russian for Rain, an em dash, then Облачность.
            if (title)
            {
                return what + " — " + Knobs[knob];
            }
            // Each explanation ends with a clause pointing to the other tuning window. Base_ is
            // used only for cloud cover, whose text describes the two values as added together.
            // Tuners is used for the other knobs, whose texts describe the values as multiplied.
            // Each clause has one wording for sky types and another for weathers, chosen by the
            // flag.
            string base_ = types
                ? "; собственная настройка погоды («Погоды») прибавляется к ней"
                : "; прибавляется к настройке её типа неба («Типы неба»)";
            string tuners = types ? "; собственная настройка погоды умножает её" : "; умножается на настройку её типа неба";
            // Each knob gets its own sentence after the owner phrase. The default branch serves
            // Light tint, the only knob in the table without a case of its own, and would also
            // serve any knob added to Knobs without one.
            switch (knob)
            {
                // The cloud-cover text gives a range from -1 to 1, with 0 leaving the weather's
                // own cover, and it is the only branch that takes the additive clause.
                case "Cloud cover":
                    return owner + ": больше облаков (до 1: небо затянуто) или меньше (до -1: ни облака); 0 — как задаёт погода" + base_ + ".";
                case "Cloud brightness":
                    return owner + ": яркость облаков, умножается на «Небо → Яркость облаков» (1 — как есть)" + tuners + ".";
                // The multiplier clause is placed before the first full stop, so it stays attached
                // to the knob's own sentence; the extra sentences about ground light and the sky
                // module follow after it.
                case "Sky brightness":
                    return owner + ": яркость неба днём и ночью, умножается на «Небо → Яркость неба» и «Яркость ночи» (1 — как есть)" + tuners
                        + ". Свет на земле следует за ней только под чистой частью неба: под сплошной пеленой (дождь) он почти не меняется, см. «Свет». При включённом небе.";
                // This text and the sky-brightness text both end by saying that the setting needs
                // its module enabled, air here and sky above. The other knobs carry no such
                // condition.
                case "Visibility":
                    return owner + ": как далеко видно, умножается на «Воздух → Множитель видимости» (меньше 1 — воздух гуще, больше 1 — прозрачнее)" + tuners + ". При включённом воздухе.";
                // The light text ends by listing which things keep their brightness, and it names
                // the two brightness knobs in quotes so the reader can find them.
                case "Light":
                    return owner + ": свет на земле от солнца или луны и от всего неба, днём и ночью (1 — как есть)" + tuners
                        + ". Небо, облака и туман сохраняют свою яркость («Яркость неба», «Яркость облаков»).";
                default:
                    return owner + ": цвет, на который умножается свет на земле (белый — как есть)" + tuners + "; облака и туман отчасти его перенимают.";
            }
        }

        /// <summary>
        /// Page names are tried in a fixed order and the first match wins: the fixed page names,
        /// knob names, the game-weather labels, sky-type descriptions, sky-type names, weather
        /// names, and finally biomes.
        /// </summary>
        private static string Page(string text)
        {
            if (text == "Weathers")
            {
                return "Погоды";
            }
            if (text == "Sky types")
            {
                return "Типы неба";
            }
            // Knob names double as page names, so a knob's page shows the same Russian word that
            // ends that knob's titles.
            if (Knobs.TryGetValue(text, out var knob))
            {
                return knob;
            }
            if (text == "Elsewhere")
            {
                return "В других местах";
            }
            if (text == "Saved weathers")
            {
                return "Сохранённые погоды";
            }
            // The bare label and the prefixed form below are both checked. The bare one must match
            // exactly, while the prefixed one carries a biome list after it.
            if (text == "the game's weather")
            {
                return "погода игры";
            }
            // The text after the prefix is split on commas and each part is trimmed and translated
            // by Biome. So "the game's weather in Meadows, Black forest" becomes погода игры, a
            // colon, then Луга, Чёрный лес.
            if (text.StartsWith("the game's weather in ", StringComparison.Ordinal))
            {
                return "погода игры: " + BiomeList(text.Substring("the game's weather in ".Length).Split(','));
            }
            // A page may be named by the English text that WeatherTuningConfig.TypeWhat gives for
            // a sky type. Finding that text here returns the type's Russian description. This scan
            // comes before the name lookups, so such a text is never taken for a type or weather
            // name.
            foreach (var entry in Types)
            {
                if (WeatherTuningConfig.TypeWhat(entry.Key) == text)
                {
                    return entry.Value.Item2;
                }
            }
            // Sky-type names are checked before weather names. Rain and Snow are keys of both
            // tables, so for them the Types entry is used; the two tables give the same Russian
            // word for each.
            if (Types.TryGetValue(text, out var type))
            {
                return type.Item1;
            }
            if (Weathers.TryGetValue(text, out var weather))
            {
                return weather;
            }
            // ContainsKey uses the table's case-insensitive comparer, and Biome repeats the lookup
            // with trimming to fetch the Russian name.
            if (Biomes.ContainsKey(text))
            {
                return Biome(text);
            }
            // Unmatched page text is returned unchanged rather than null, so the page still shows
            // its English label.
            return text;
        }

        /// <summary>The names of the weather and sky-type tunings.</summary>
        private static readonly Dictionary<string, string> Knobs = new Dictionary<string, string>
        {
            ["Cloud cover"] = "Облачность",
            ["Cloud brightness"] = "Яркость облаков",
            ["Sky brightness"] = "Яркость неба",
            ["Visibility"] = "Видимость",
            ["Light"] = "Свет",
            ["Light tint"] = "Оттенок света",
        };

        /// <summary>The types of the physical sky, each with its name and what it covers.</summary>
        private static readonly Dictionary<string, (string, string)> Types = new Dictionary<string, (string, string)>
        {
            // Keys are the English sky-type names as they appear before " - " in Sky types tuning
            // keys, and as page names. Item1 is the Russian name used in titles. Item2 is the
            // phrase describing which weathers fall under the type; it is shown in parentheses
            // after the name and, on pages, in place of the English description.
            ["Fair"] = ("Ясно", "ясные погоды в их ясные дни, от чистого неба до редких кучевых"),
            ["Broken"] = ("С разрывами", "ясные погоды в их дни с разрывами («Доля дней с разрывами»): кучевые под тонким верхним слоем"),
            ["Fog"] = ("Туман", "туманные погоды без дождя и снега"),
            ["Rain"] = ("Дождь", "дождь без молний"),
            ["Storm"] = ("Гроза", "дождь с молниями (грозы игры и грозы мода на Равнинах и на Болоте)"),
            ["Snow"] = ("Снег", "снегопад"),
            ["Blizzard"] = ("Метель", "снегопад в густом тумане"),
            ["Polar clear"] = ("Полярная ясность", "ясная погода Глубокого севера (ледяные кристаллы из тонкого верхнего слоя)"),
            ["Ash"] = ("Пепел", "погоды Пепельных земель без молний"),
            ["Ash storm"] = ("Пепельная буря", "погоды Пепельных земель с молниями"),
        };

        /// <summary>The game's weathers, for the weathers' own pages.</summary>
        private static readonly Dictionary<string, string> Weathers = new Dictionary<string, string>
        {
            ["Clear"] = "Ясно",
            ["Twilight_Clear"] = "Сумерки: ясно",
            ["Misty"] = "Дымка",
            ["Darklands_dark"] = "Тёмные земли",
            ["Heath clear"] = "Равнины: ясно",
            ["LightRain"] = "Лёгкий дождь",
            ["Rain"] = "Дождь",
            ["ThunderStorm"] = "Гроза",
            ["SwampRain"] = "Дождь на болоте",
            ["DeepForest Mist"] = "Туман чащи",
            ["SnowStorm"] = "Метель",
            ["Snow"] = "Снег",
            ["Twilight_Snow"] = "Сумерки: снег",
            ["Twilight_SnowStorm"] = "Сумерки: метель",
            ["Mistlands_clear"] = "Туманные земли: ясно",
            ["Mistlands_rain"] = "Туманные земли: дождь",
            ["Mistlands_thunder"] = "Туманные земли: гроза",
            ["Ashlands_ashrain"] = "Пепельные земли: пепельный дождь",
            ["Ashlands_misty"] = "Пепельные земли: дымка",
            ["Ashlands_storm"] = "Пепельные земли: буря",
            ["Ashlands_CinderRain"] = "Пепельные земли: дождь из углей",
            ["Ashlands_SeaStorm"] = "Пепельные земли: морской шторм",
        };

        /// <summary>The game's biomes, for the weathers' biome lists.</summary>
        private static readonly Dictionary<string, string> Biomes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Meadows"] = "Луга",
            ["Black forest"] = "Чёрный лес",
            ["Swamp"] = "Болото",
            ["Mountain"] = "Горы",
            ["Plains"] = "Равнины",
            ["Ocean"] = "Океан",
            ["Mistlands"] = "Туманные земли",
            ["Ash lands"] = "Пепельные земли",
            ["Ashlands"] = "Пепельные земли",
            ["Deep north"] = "Глубокий север",
            ["DeepNorth"] = "Глубокий север",
        };

        /// <summary>Each setting as its name and its explanation.</summary>
        private static readonly Dictionary<string, (string, string)> Settings = new Dictionary<string, (string, string)>
        {
            // Keys take the "Section/Key" form that Say rebuilds from a title or description id.
            // Item1 answers title ids and Item2 answers description ids. The section part
            // separates same-named keys, such as each section's Enabled, which have different
            // explanations here. Weathers and Sky types tunings never reach this table unless
            // Tuned declines them, as it does for Broken days.
            ["General/Enabled"] = ("Включено",
                "Weather Overhaul целиком. Выключено — погода, небо, туман и свет игры такие же, как без мода, и в главном меню тоже; выключатели частей и все настройки сохраняются. Меняется на лету."),
            ["General/Profile"] = ("Профиль",
                "Профиль качества. «Авто» выбирает его по видеокарте, памяти и процессору; «Низкий», «Средний», «Высокий» и «Ультра» задают его; «Вручную» работает как «Авто» и отмечает, что настройки подобраны вручную. Настройка модуля со значением -1 следует профилю; любое другое значение заменяет значение профиля только для этой настройки. Стоимость измерена у большой базы в ясную погоду (2560x1440, RTX 4070 SUPER): «Ультра» со всеми модулями — около 2,4–3 мс видеокарты и 0,6 мс основного потока, больше всего на облака неба."),

            ["Lighting/NightAmbientBoost"] = ("Подсветка ночью",
                "Осветляет землю и предметы ночью независимо от яркости неба. 0 оставляет фоновый свет игры; 1 поднимает его до дневного фонового света этой погоды. Уходит вместе с ночью и не действует в подземельях. Меняется на лету."),

            ["Lightning/Enabled"] = ("Включено",
                "Молнии мода вместо молний игры в грозу: разряды в землю и между облаками и вспышки внутри них, вблизи и вдали, освещающие землю и облака, с громом, который приходит со скоростью звука. Выключено — молнии игры."),
            ["Lightning/PlainsStorms"] = ("Грозы на Равнинах",
                "Доля дождливой погоды Равнин, которая становится грозой (в игре их там нет): грозовые облака, молнии и гром рисует мод поверх дождя игры, его свет, туман и игровой процесс не меняются. 0 — ни одной. Игроки с той же настройкой видят те же грозы; без мода видят дождь. Молниям нужно «Включено» выше."),
            ["Lightning/SwampStorms"] = ("Грозы на Болоте",
                "Доля дождливой погоды Болота, которая становится грозой, как «Грозы на Равнинах»."),

            ["Sky/Enabled"] = ("Включено",
                "Физическое небо: атмосфера рассеивает свет солнца и луны в восходы, синие дни, закаты и сумерки; звёзды, луна и северное сияние игры остаются. Выключение и повторное включение перезапускают модуль после сбоя."),
            ["Sky/SkyBrightness"] = ("Яркость неба",
                "Яркость дневного неба относительно неба игры и света, который оно бросает на землю."),
            ["Sky/NightBrightness"] = ("Яркость ночи",
                "Яркость лунного ночного неба относительно ночного неба игры и света, который оно бросает на землю (вода отражает небо, поэтому они меняются вместе)."),
            ["Sky/VanillaSkyColour"] = ("Цвет неба игры",
                "Насколько небо и облака берут цвет неба игры для биома, погоды и времени суток (янтарь Туманных земель, красный Пепельных) поверх переходов физического неба: 1 — цвет игры, 0 — физические цвета."),
            ["Sky/HorizonFog"] = ("Туман у горизонта",
                "Растворяет дальнюю землю в цвете неба у горизонта (цвет тумана игры следует за небом). Ничего не делает, пока включён модуль воздуха."),

            ["Sky/MoonPhases"] = ("Фазы луны",
                "Луна растёт и убывает за 30 игровых дней, одинаково для всех игроков, её тёмная сторона слегка серая; выключено — полный диск игры каждую ночь. Ночной свет не меняется."),
            ["Sky/MoonPhaseKeys"] = ("Ключи фаз луны",
                "Фаза луны как ключ мира для скриптов других модов (например, только в полнолуние): один из moon_new, moon_waxing_crescent, moon_first_quarter, moon_waxing_gibbous, moon_full, moon_waning_gibbous, moon_last_quarter, moon_waning_crescent, от полудня до полудня, так что у ночи он один. Ставит любой игрок с модом, серверу ничего не нужно. Выключено — последний поставленный ключ остаётся в мире (его убирает команда игры removekey)."),
            ["Sky/MoonPhaseKeyPrefix"] = ("Префикс ключей фаз луны",
                "Префикс ключей луны («Ключи фаз луны»): за ним идёт название фазы. Строчными буквами, без пробелов."),
            ["Sky/MainMenu"] = ("Главное меню",
                "Физическое небо и облака и над вечером главного меню (облака с разрывами над Лугами; только модуль неба)."),
            ["Sky/MainMenuSun"] = ("Солнце в главном меню",
                "Высота солнца над главным меню в градусах: 11 — собственный вечер меню, выше — день, ниже 0 — сумерки после заката (с «Главным меню»)."),
            ["Sky/Clouds"] = ("Облака",
                "Объёмные облака вместо плоских слоёв облаков игры: кучевые хорошей погоды, разорванные слоисто-кучевые, пелены дождя и грозы, снежные и туманные гряды, которые следуют за погодой и временем суток, с перистыми над ними."),
            ["Sky/CloudBrightness"] = ("Яркость облаков",
                "Яркость облаков: 1 — как освещены, ниже — серые основания и больше объёма на фоне неба."),
            ["Sky/CloudDiffuseLight"] = ("Рассеянный свет в облаках",
                "Солнечный свет, рассеянно прошедший сквозь плотное облако и освещающий его теневую нижнюю сторону: 0 — нет (основание кучевого облака в полдень серо-бежевое, его освещают только небо и земля), 1 — столько же, сколько под сплошной облачностью (облака светлее и белее, но менее объёмные). При сплошной облачности он всегда полный."),
            ["Sky/ExtraCloudLayers"] = ("Дополнительные слои облаков",
                "Высококучевые над облаками в некоторые ясные дни и башни кучевых вдали в дни редких кучевых."),
            ["Sky/CloudParallax"] = ("Параллакс облаков",
                "Какую долю движения игрока облака показывают как параллакс. 1 — как настоящие облака на высоте 1–3 км (как их рисует HDRP); 0 — они держат место на небе, как облака игры; между ними — частично. Тени облаков лежат там, где их отбросили бы настоящие облака, поэтому ниже 1 они расходятся с видимыми облаками (и блик солнца виден на воде под облаком), тем сильнее, чем дальше от центра мира."),
            ["Sky/CloudVariant"] = ("Вариант облаков",
                "Чтобы посмотреть разнообразие облаков: 0 — у каждого периода погоды своё небо, как его даёт мир; любое другое число сразу показывает текущую погоду с небом периода на столько вперёд (высота слоя, состав дождевого неба, вид грозы, верхний слой). Для игры верните 0."),
            ["Sky/HighLayer"] = ("Верхний слой",
                "Чтобы посмотреть верхние слои хорошей погоды (тонкие облака высоко над кучевыми; большинство сделано из фотографий настоящего неба): выбранный показывается сразу вместо слоя периода. Только в обычную хорошую погоду (не в дождь, туман и не в Туманных, Пепельных землях и на Глубоком севере). Для игры верните «как у периода»."),
            ["Sky/YggdrasilFog"] = ("Дымка Иггдрасиля",
                "Сколько своей дымки оставляет мировое древо относительно игры: 1 — как в игре (бледное днём, плоский бежевый силуэт на рассвете), 0 — нисколько (тёмный силуэт на рассвете). При включённых объёмных облаках."),
            ["Sky/YggdrasilAirHaze"] = ("Дымка воздуха над Иггдрасилем",
                "Дымка воздуха и над мировым древом, в цвете неба за ним, как над дальней землёй; выключено — древо видно между облаков без неё. При включённых объёмных облаках и воздухе."),
            ["Sky/YggdrasilBehindClouds"] = ("Иггдрасиль за облаками",
                "Мировое древо рисуется за объёмными облаками; выключено — игра рисует его как без них, перед всеми облаками."),
            ["Sky/CloudShadows"] = ("Тени облаков",
                "Облака бросают на землю движущиеся тени (через солнечный свет игры; сильнее всего в хорошую погоду)."),
            ["Sky/StormFlashes"] = ("Вспышки в грозу",
                "Вспышки молний внутри облаков: грозовая пелена вспыхивает над головой, а разряды освещают облако над собой. Другие моды могут слушать WeatherOverhaul.StormFlashes.Flashed."),
            ["Sky/FrontLeadSeconds"] = ("Опережение фронта, с",
                "За сколько секунд до смены погоды с наветренной стороны появляется фронт новой погоды; его край проходит над головой, когда игра её меняет. 0 выключает фронты."),
            ["Sky/SkyViewSteps"] = ("Шаги обзора неба",
                "Выборки вдоль самых длинных лучей неба (у горизонта, где закаты). -1 следует профилю («Низкий» 12, «Средний» 14, «Высокий» 20, «Ультра» 32)."),
            ["Sky/CloudSteps"] = ("Шаги облаков",
                "Шаги трассировки лучей через облака. -1 следует профилю («Низкий» 32, «Средний» 48, «Высокий» 64, «Ультра» 96)."),
            ["Sky/DomeResolution"] = ("Разрешение купола",
                "Размер купола облаков, видимого в отражениях: -1 следует профилю («Низкий» 128, «Средний» и «Высокий» 256, «Ультра» 512); 128, 256 или 512."),
            ["Sky/ShadowResolution"] = ("Разрешение теней",
                "Размер карты теней облаков: -1 следует профилю («Низкий» 256, «Средний» и «Высокий» 512, «Ультра» 1024); 256, 512 или 1024."),

            ["Puddles/Enabled"] = ("Включено", "Лужи в ямах земли во время дождя. Выключение и повторное включение перезапускают модуль после сбоя."),
            ["Puddles/ReflectionSteps"] = ("Шаги отражений",
                "Шаги лучей собственного экранного отражения луж. -1 следует профилю («Низкий» 0, «Средний» 12, «Высокий» 24, «Ультра» 32); 0 — только кубическая карта игры: дешевле всего, размыто."),
            ["Puddles/MinArea"] = ("Наименьшая площадь", "Самая маленькая яма, в которой бывает лужа, м². Если больше «Наибольшей площади», они меняются местами."),
            ["Puddles/MaxArea"] = ("Наибольшая площадь", "Самая большая яма, в которой бывает лужа, м². Большие впадины выглядели бы прудами."),
            ["Puddles/MinDepth"] = ("Наименьшая глубина", "Самая мелкая яма, в которой бывает лужа, метры."),
            ["Puddles/MaxDepth"] = ("Наибольшая глубина", "Наибольшая глубина полной лужи, метры: в более глубокой яме лужа стоит на дне, а не заполняет её до края."),
            ["Puddles/FillSeconds"] = ("Наполнение, с", "Сколько секунд дождя наполняют лужу целиком (до края или на «Наибольшую глубину»)."),
            ["Puddles/DrySeconds"] = ("Высыхание, с", "Сколько секунд без дождя высыхает полная яма."),
            ["Puddles/WaterTint"] = ("Цвет воды", "Цвет мути, в которой растворяется глубокая вода."),
            ["Puddles/Turbidity"] = ("Мутность", "Как быстро дно уходит в муть, на метр воды."),
            ["Puddles/WetDarkening"] = ("Потемнение от влаги", "Насколько мокрое дно темнее сухой земли вокруг лужи."),
            ["Puddles/RippleStrength"] = ("Сила ряби", "Сила кругов от капель."),
            ["Puddles/ExcludedBiomes"] = ("Биомы без луж", "Биомы без луж через запятую (замёрзшие или слишком жаркие), английскими названиями игры."),

            ["Air/Enabled"] = ("Включено",
                "Более прозрачный воздух вместо тумана игры: собственные цвета тумана игры для каждого биома, погоды и времени суток, но видно в 5–8 раз дальше (около 6 км в ясный день, 1 км в дождь); дымка и туман редеют с высотой, на рассвете в низинах лежит туман, а дальняя земля и горизонт неба растворяются в одной дымке."),
            ["Air/AirStyle"] = ("Стиль воздуха", "Атмосфера неба. «Северный»: чистый северный воздух с бо́льшим количеством озона (глубже синева в сумерках). «Земной»: средняя атмосфера."),
            ["Air/Haze"] = ("Дымка",
                "Насколько воздух в дымке: «Чистая», «Лёгкая», «Обычная» или «Густая» задают вместе «Ближнюю дымку», «Дальность ближней дымки» и «Дымку дальних земель» («Лёгкая» и «Чистая»: ближняя дымка тянется дальше, дальняя земля яснее; «Густая»: больше и того и другого). Если поменять одну из них вручную, станет «Вручную»."),
            ["Air/VisibilityScale"] = ("Множитель видимости", "Умножает дальность видимости в любую погоду (меньше 1 — воздух гуще, больше 1 — прозрачнее)."),
            ["Air/VanillaFogColour"] = ("Цвет тумана игры",
                "Насколько туман и дымка над землёй берут цвета тумана игры для биома, погоды и времени суток (тёплая дымка Равнин, зелёно-синий Чёрного леса, холодный синий Глубокого севера; один цвет вокруг, другой в сторону солнца) поверх цвета неба за ними: 0 — цвет неба (Туманные земли целиком берут цвета игры, Пепельные — наполовину), 1 — цвета игры во всех биомах. Низкое небо у горизонта берёт ту же долю тумана игры, и дальняя земля уходит в него; при выключенном модуле воздуха то же делает «Туман у горизонта» на вкладке «Небо». На рассвете и закате туман уступает небу за ним, как небо уступает цвет игры («Цвет неба игры»), и у каждого дня свои рассвет и закат. При 0 дымка всё же чуть окрашена цветом игры через это небо."),
            ["Air/NearHaze"] = ("Ближняя дымка", "Сколько собственной дымки игры остаётся на ближних предметах (1 — плотность игры вблизи, как на её деревьях; меньше — больше контраста), уходя к «Дальности ближней дымки», чтобы дальние виды оставались ясными. 0 — только прозрачный воздух."),
            ["Air/NearHazeDistance"] = ("Дальность ближней дымки", "На скольких метрах ближняя дымка сходит на нет."),
            ["Air/FarLandsHaze"] = ("Дымка дальних земель", "Сколько дымки остаётся над дальней землёй FarLands в ясную погоду: 1 — вся, 0 — нисколько. Дождь, снег и туман сохраняют свою целиком. Только с FarLands; пока этот воздух включён, действует эта настройка, а не собственная настройка FarLands."),
            ["Air/MistLimit"] = ("Предел тумана",
                "Сколько земли может скрыть утренний туман, как бы далеко она ни была (оптическая глубина тумана вдоль взгляда, мягко ограниченная). 0,8: сквозь него видно не меньше примерно 45% вида дальней земли, и её рельеф сохраняется; больше — дальний туман густеет до плоской серой стены (2: около 14%). 0 — без предела."),
            ["Air/SeaMist"] = ("Морской туман",
                "Туман над морем: на воде берега в километре-двух уходят в него, а ближние видны отчётливо, и море сохраняет свою даль (без него с FarLands каждый берег виден за километры). Уходит в дождь и снег, их собственная дымка заменяет его."),
            ["Air/SeaMistOnlyAtSea"] = ("Морской туман только в море", "Морской туман только пока вы в море (биом Океан; не над озёрами; появляется и уходит за несколько секунд); выключено — везде, и на суше."),
            ["Air/SeaMistVisibility"] = ("Видимость в морском тумане", "Как далеко видно сквозь морской туман у самой воды, метры: меньше — гуще."),
            ["Air/SeaMistHeight"] = ("Высота морского тумана", "На скольких метрах над морем морской туман редеет (примерно до трети): низкий оставляет холмы над ним, высокий скрывает и их."),
            ["Air/HazeInReflections"] = ("Дымка в отражениях", "Вода отражает дальние берега сквозь ту же дымку, сквозь которую вы их видите. Выключено — отражения чистые, как без воздуха (чётче, но отражённый берег тогда выделяется из дымки над ним)."),
            ["Air/VolumetricLight"] = ("Объёмный свет",
                "Лучи света в воздухе: дымку и туман вокруг освещает солнце или луна с тенями игры и облаков (деревья, горы и разрывы в облаках дают лучи, ярче всего в тумане и дымке), вместе с собственными солнечными лучами игры, которые теперь берут свет только от солнца и чистого неба (облака больше не делают небо сквозь них серым). Выключен в профиле «Низкий». Нужны вычислительные шейдеры."),
            ["Air/ShaftStrength"] = ("Сила лучей",
                "Насколько ярки лучи солнца или луны там, где свет проходит сквозь просвет в деревьях или между постройками: в них тонкая освещённая пыль, видная с любой стороны, и в прозрачном воздухе тоже. Открытое небо и открытые поля не меняются. Больше — ярче, меньше — слабее. 0 — без лучей в воздухе (солнечные лучи игры остаются)."),
            ["Air/ShaftDay"] = ("День для лучей",
                "Насколько пыльный сегодня воздух для лучей: -1 — как выпало дню (у каждого дня свой, одни чистые, другие пыльные); от 0 — чистый день (луч в немногих просветах) до 1 — пыльный (много насыщенных лучей), чтобы посмотреть, как выглядят другие дни. После дождя воздух в любом случае на время пыльнее. Что даёт каждый день, задают «Яркость лучей» и «Просветы с лучами» (нижняя и верхняя кривые)."),
            ["Air/ShaftPlaces"] = ("Места лучей", "Сколько просветов в деревьях и постройках несут луч: -1 — как выпало дню («Просветы с лучами»); от 0 — ни одного до 1 — каждый. Одни и те же места сохраняют свой луч или его отсутствие."),
            ["Air/ShaftGapShade"] = ("Затенённость просвета",
                "Насколько закрытым должно быть место вокруг просвета, чтобы через него прошёл луч: меньше — любой разрыв в кронах; больше — только проёмы в плотном укрытии (окно, дыра в густой кроне), лучей меньше."),
            ["Air/ShaftBrightnessLow"] = ("Яркость лучей: нижняя",
                "Насколько ярки лучи в зависимости от пыльности дня: нижняя кривая — наименьшая яркость, верхняя — наибольшая. Точки день:значение через запятую, через них проходит плавная кривая. День идёт от самого чистого (0) до самого пыльного (1), дни распределены по нему равномерно: 0,3 чище, чем семь дней из десяти. Каждое пятно света берёт свою яркость между нижней и верхней кривой, равномерно, и сохраняет её (одинаковые кривые: все одинаковы); «Яркость по размеру пятна» затем меняет её по размеру пятна. Яркость 1 — лучи, как их задаёт «Сила лучей», 2 — вдвое ярче (это наибольшая), 0 — нет. После дождя и туманным утром день считается пыльнее."),
            ["Air/ShaftBrightnessHigh"] = ("Яркость лучей: верхняя",
                "Насколько ярки лучи в зависимости от пыльности дня, наибольшая: верхняя кривая. Точки день:значение через запятую, через них проходит плавная кривая. День идёт от самого чистого (0) до самого пыльного (1), дни распределены по нему равномерно: 0,3 чище, чем семь дней из десяти. Каждое пятно света берёт свою яркость между нижней и верхней кривой, равномерно, и сохраняет её (одинаковые кривые: все одинаковы); «Яркость по размеру пятна» затем меняет её по размеру пятна. Яркость 1 — лучи, как их задаёт «Сила лучей», 2 — вдвое ярче (это наибольшая), 0 — нет. После дождя и туманным утром день считается пыльнее."),
            ["Air/ShaftOpeningsLow"] = ("Просветы с лучами: нижняя",
                "Сколько просветов в деревьях и постройках несут луч в зависимости от пыльности дня: нижняя кривая — наименьшая доля, верхняя — наибольшая. Точки день:значение через запятую, через них проходит плавная кривая. День идёт от самого чистого (0) до самого пыльного (1), дни распределены по нему равномерно: 0,3 чище, чем семь дней из десяти. Каждый день оказывается где-то между нижней и верхней кривой, на своём месте (одинаковые кривые: без разброса). Выбирается отдельно от яркости (день многих слабых лучей или немногих ярких). 0 — ни одного, 1 — каждый. Одни и те же просветы сохраняют свой луч или его отсутствие. «Места лучей», если заданы, заменяют обе кривые."),
            ["Air/ShaftOpeningsHigh"] = ("Просветы с лучами: верхняя",
                "Сколько просветов несут луч в зависимости от пыльности дня, наибольшее: верхняя кривая. Точки день:значение через запятую, через них проходит плавная кривая. День идёт от самого чистого (0) до самого пыльного (1), дни распределены по нему равномерно: 0,3 чище, чем семь дней из десяти. Каждый день оказывается где-то между нижней и верхней кривой, на своём месте (одинаковые кривые: без разброса). 0 — ни одного, 1 — каждый. Одни и те же просветы сохраняют свой луч или его отсутствие. «Места лучей», если заданы, заменяют обе кривые."),
            ["Air/ShaftAfterRain"] = ("Лучи после дождя", "После дождя во влажном воздухе больше лучей, как в более пыльный день: насколько пыльно сразу после ливня (0 — без изменений; 1 — как самый пыльный день). Более короткий или слабый дождь даёт меньше, и это уходит по мере высыхания воздуха («Лучи после дождя, мин»)."),
            ["Air/ShaftAfterRainMinutes"] = ("Лучи после дождя, мин", "За сколько минут воздух высыхает после дождя, а его дополнительные лучи угасают (реальные минуты)."),
            ["Air/ShaftAfterRainFillSeconds"] = ("Лучи после дождя: набор, с", "За сколько секунд ливня воздух становится полностью влажным."),
            ["Air/ShaftMistDust"] = ("Лучи в тумане", "Насколько туманное утро делает лучи ярче: их свет умножается на 1 + это значение в полном тумане (0 — без изменений)."),
            ["Air/ShaftPatchSize"] = ("Яркость по размеру пятна",
                "Насколько ярок луч в зависимости от размера его пятна света на земле (соседние просветы сливаются в одно пятно, у которого луч есть или нет целиком): точки площадь:множитель через запятую, площадь в квадратных метрах (один просвет — около 9; пятна в лесу — примерно от 9 до 300), множитель — к яркости, которую пятно взяло («Яркость лучей»). 1 — без изменений; меньше — тусклее большие пятна или маленькие. По умолчанию у пятна больше 90 кв. м (поляна, освещённая опушка) луча нет."),
            ["Air/ShaftGapAboveGround"] = ("Высота поиска просветов",
                "До скольких метров над землёй или полом ищутся разрывы в кроне или крыше: выше — находятся и просветы в высокой кроне, ниже — только те, что низко над вами."),
            ["Air/ShaftWindowGain"] = ("Усиление в окне", "Насколько луч сквозь проём, закрытый со всех сторон вблизи (окно, дыра в густой кроне), ярче, чем сквозь разрыв на краю кроны (0 — одинаково)."),
            ["Air/ShaftFadeSeconds"] = ("Появление лучей, с", "За сколько секунд луч появляется или уходит, пока движется солнце и просветы открываются или закрываются (дольше — спокойнее, но медленнее успевает)."),
            ["Air/ShaftMoon"] = ("Лунные лучи", "Насколько ярки лучи луны относительно солнечных (1 — так же)."),
            ["Air/ShaftSide"] = ("Лучи сбоку", "Насколько ярок луч сбоку относительно взгляда вдоль него к солнцу (1 — так же; меньше — видны в основном в сторону света)."),
            ["Air/ShaftBack"] = ("Лучи со спины", "Насколько ярок луч, когда солнце у вас за спиной, относительно взгляда на солнце."),
            ["Air/ShaftLimit"] = ("Предел яркости лучей", "Самый яркий луч при любой «Силе лучей», при яркости 1 («Яркость лучей» масштабирует его вместе с остальным): больше — сильные лучи могут слепить белым."),
            ["Air/ShaftDustHeight"] = ("Высота пыли лучей", "На скольких метрах над землёй лучи угасают вверх (низко — ярко среди стволов, слабо у верхушек)."),
            ["Air/ShaftDustRange"] = ("Дальность пыли лучей", "На скольких метрах вдоль взгляда лучи угасают (мало — светятся только ближние)."),
            ["Air/ShaftShadeSeconds"] = ("Тень: появление, с", "За сколько секунд лучи появляются, когда вы входите в тень деревьев или под крышу, и уходят, когда выходите."),
            ["Air/ShaftShadeRadius"] = ("Тень: радиус", "Метры вокруг вас, тень на которых решает, видны ли лучи: они видны, когда вы среди деревьев или под крышей, а не с открытого места перед лесом."),
            ["Air/ShaftShadeFrom"] = ("Тень: начало", "Какая доля земли вокруг вас должна быть в тени, чтобы лучи начали появляться (0 — видны и с открытого места)."),
            ["Air/ShaftShadeFull"] = ("Тень: полностью", "Какая доля земли вокруг вас должна быть в тени, чтобы лучи были видны полностью (лесная подстилка в тени примерно на 70–90%)."),
            ["Air/ShaftSmoothing"] = ("Сглаживание лучей", "За сколько секунд лучи сглаживаются от кадра к кадру: дольше — спокойнее и мягче, но отстаёт, когда качаются листья; 0 — без сглаживания (зернистее)."),
            ["Air/VolumetricShadeDay"] = ("Объёмная тень днём",
                "Какая доля света дымки днём идёт прямо от солнца и потому темнеет в тени деревьев, холмов и построек: больше — темнее тень в дымке и больше контраста с освещённым воздухом (0,7 — затемнённые леса); 0 — равномерно освещённая дымка. Нужен «Объёмный свет»."),
            ["Air/VolumetricShadeNight"] = ("Объёмная тень ночью", "То же для света луны."),
            ["Air/VolumetricGlow"] = ("Объёмное свечение",
                "Насколько освещённый воздух ярче в сторону солнца или луны, чем вбок (лучи видны яркими полосами к свету; 0 — одинаково во все стороны)."),
            ["Air/LampGlow"] = ("Свечение фонарей",
                "Костры, факелы, жаровни и фонари освещают дымку и туман вокруг себя (видно в тумане, дымке и дожде, сильнее всего ночью). 1 — так же, как они освещают землю; больше — сильнее свечение, 0 — нет. Свечение останавливается на стенах и крышах построек и на скалах. Нужен «Объёмный свет»."),
            ["Air/FogDistance"] = ("Дальность объёмного света", "Как далеко достают лучи, метры; -1 следует профилю («Средний» 128, «Высокий» 256, «Ультра» 512)."),
            ["Air/FogSlices"] = ("Срезы объёмного света", "Срезы по глубине сетки лучей; -1 следует профилю («Средний» 48, «Высокий» 64, «Ультра» 96)."),

            ["Precipitation/Enabled"] = ("Включено",
                "Снег мода вместо снега игры: мягкие неровные хлопья вокруг вас, такие же густые, как в погоде игры, их несёт ветер, их останавливают крыши, скалы и море. Собственная дымка метели остаётся. Выключено — снег игры."),
            ["Precipitation/GroundDrift"] = ("Позёмка",
                "Снег, который сильный ветер несёт по земле во время снегопада: мелкие крупинки и низкая летучая пелена пятнами, движущимися с ветром. Выключена в профиле «Низкий»."),
            ["Precipitation/Rain"] = ("Дождь",
                "Дождь мода вместо дождя игры: тонкие капли вокруг вас и мягкая пелена дождя дальше, такие же густые, как в погоде игры, наклонённые ветром, их останавливают крыши, скалы и море. Брызги и морось игры остаются. Выключено — дождь игры."),
            ["Precipitation/RainGlow"] = ("Свечение дождя",
                "Капли дождя мода (и капель с крыш) рядом с фонарём, факелом, жаровней или огнём берут его цвет и светятся ярче, сильнее всего, когда свет за ними. Учитываются восемь ближайших значимых источников. Выключено — капли освещены только небом."),
            ["Precipitation/FireSteam"] = ("Пар от огня",
                "Пар над горящим огнём, до которого достаёт дождь, и лёгкая дымка вокруг, освещённая пламенем, пока идёт дождь и пока всё сохнет. Только от настоящего пламени (кострища, очаги, жаровни, факелы), не под крышей и не от фонаря. Выключено — без пара."),
            ["Precipitation/RainIntensity"] = ("Плотность дождя", "Насколько густ дождь мода относительно погоды игры: 1 — как задаёт погода, 2 — вдвое больше капель."),

            ["WetSurfaces/Enabled"] = ("Включено",
                "Дождь мочит мир: земля, скалы и постройки под открытым небом темнеют в зависимости от материала и блестят во время дождя; блеск уходит вскоре после дождя, темнота — медленно, пятнами. Места под крышей остаются сухими. Нужен отложенный рендеринг игры. Выключено — собственный вид игры."),
            ["WetSurfaces/Streaks"] = ("Потёки",
                "Стены под открытым небом намокают длинными полосами там, где по ним стекает вода, с тонкими струйками во время дождя; полосы сохнут последними. Выключено — стены намокают ровно и слабее."),
            ["WetSurfaces/Drips"] = ("Капель", "Во время дождя с краёв построенных крыш капает вода и перестаёт в течение минуты после него."),
            ["WetSurfaces/Strength"] = ("Сила", "Насколько темнеют и блестят мокрые поверхности: 1 — обычный вид, 0,25 — намёк, 1,5 — насквозь мокрые."),
            ["WetSurfaces/WetSeconds"] = ("Намокание, с", "Сколько секунд сильного дождя нужно, чтобы всё под открытым небом промокло насквозь."),
            ["WetSurfaces/DryMinutes"] = ("Высыхание, мин", "Через сколько минут после дождя всё снова сухое."),

            ["SnowCover/Enabled"] = ("Включено",
                "Снег на земле гор отдельным слоем: скруглённый поверх рельефа, сходящий на нет к родной земле у края снега попиксельно, расчищенный там, где земля вскопана или вымощена, искрящийся на солнце. Выключено — собственный снег игры."),
            ["SnowCover/RockCaps"] = ("Шапки на скалах", "Снежные шапки на скалах гор по форме верха каждой скалы. Выключены в профиле «Низкий»."),

            ["Fireflies/Enabled"] = ("Включено",
                "Светлячки вокруг вас в сухие ночи на Лугах, в Чёрном лесу и на Равнинах: парят, кружат у кустов и стволов, сидят на камнях и в траве, мягко светятся. Только на вашем экране."),
            ["Fireflies/Count"] = ("Количество",
                "Сколько стаек светлячков (по 2–12, как позволяет место) самое большее вокруг вас. У каждой есть маленький точечный свет в пределах ограничения света игры."),

            ["Sky types/Broken days"] = ("Доля дней с разрывами",
                "Сколько дней ясных погод идут с разорванными облаками («С разрывами») вместо ясных («Ясно»): 0 — ни одного, 0,5 — половина, 1 — все. Одни и те же дни у всех игроков с той же настройкой."),
        };

        /// <summary>Tabs, group headings, option values and axis names.</summary>
        private static readonly Dictionary<string, string> Words_ = new Dictionary<string, string>
        {
            ["tab/Sky"] = "Небо",
            ["tab/Air"] = "Воздух",
            ["group/Lighting"] = "Освещение",
            ["group/Lightning"] = "Молнии",
            ["tab/Precipitation"] = "Осадки",
            ["group/Wet surfaces"] = "Мокрые поверхности",
            ["group/Snow cover"] = "Снежный покров",
            ["tab/Puddles"] = "Лужи",
            ["group/Fireflies"] = "Светлячки",
            ["group/Sky types"] = "Типы неба",
            ["tab/Weathers"] = "Погоды",
            ["group/Main"] = "Основное",
            ["group/Sea and water"] = "Море и вода",
            ["group/Light shafts"] = "Лучи света",
            ["group/Shaft days"] = "Дни для лучей",
            ["group/Shaft openings"] = "Просветы для лучей",
            ["group/Shaft after rain and mist"] = "Лучи после дождя и в тумане",
            ["group/Shaft look"] = "Вид лучей",
            ["group/Volumetric light"] = "Объёмный свет",
            ["group/Lamps and reach"] = "Фонари и дальность",
            ["group/Look"] = "Вид",
            ["group/Pools"] = "Ямы",
            ["group/Where"] = "Где",
            ["group/Clouds"] = "Облака",
            ["group/Main menu"] = "Главное меню",
            ["group/Moon"] = "Луна",
            ["group/Quality"] = "Качество",
            ["group/Shadows and storms"] = "Тени и грозы",
            ["group/Yggdrasil"] = "Иггдрасиль",

            ["option/Auto"] = "Авто",
            ["option/Low"] = "Низкий",
            ["option/Medium"] = "Средний",
            ["option/High"] = "Высокий",
            ["option/Ultra"] = "Ультра",
            ["option/Custom"] = "Вручную",
            ["option/North"] = "Северный",
            ["option/Earth"] = "Земной",
            ["option/Clear"] = "Чистая",
            ["option/Light"] = "Лёгкая",
            ["option/Standard"] = "Обычная",
            ["option/Thick"] = "Густая",
            ["option/the period's own"] = "как у периода",
            ["option/the period\\'s own"] = "как у периода",
            ["option/none"] = "нет",
            ["option/altocumulus"] = "высококучевые",
            ["option/cirrocumulus patch"] = "клок перисто-кучевых",
            ["option/cirrus"] = "перистые",
            ["option/cirrus wisps"] = "пряди перистых",
            ["option/cirrus with altocumulus"] = "перистые с высококучевыми",
            ["option/cirrus with cirrocumulus"] = "перистые с перисто-кучевыми",
            ["option/dense cirrus swirls"] = "густые завитки перистых",
            ["option/cirrus bands"] = "полосы перистых",

            ["axis/the day"] = "день",
            ["axis/the brightness"] = "яркость",
            ["axis/the share"] = "доля",
            ["axis/the patch's area, sq. m"] = "площадь пятна, кв. м",
        };
    }
}
