/*
 * Translates the names and descriptions of TDTK perks and towers into one of four languages at
 * runtime, and puts the English text back when another language is chosen or the application
 * quits. Apply loads the perk and tower database assets, snapshots their English text once into
 * two dictionaries keyed by prefabID, then writes translated text into both the assets and the
 * live perk and tower objects. Each pass reads from that snapshot, never from the current fields,
 * so repeated or switched translations don't stack. Names go through exact-match tables plus
 * prefix and numeral handling, while descriptions pass through an ordered list of regex rewrite
 * rules. RestoreAll and RestoreRuntime write the snapshot back, and Apply registers RestoreAll on
 * the quit event once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TDTK;
using UnityEngine;
using UnityEngine.UI;

namespace IxriVia.UI.Localization
{
    // Re-writes the TDTK perk and tower names/descriptions in the selected language.
    // The English originals are cached on first Apply, so every pass translates from
    // English, and switching back to English (or quitting) restores them.
    public static class TDTKLocalizer
    {
        /// <summary>
        /// Snapshot of one record's English text, shared by perks and towers; for towers, name
        /// holds the unitName value.
        /// </summary>
        class Original
        {
            /// <summary>
            /// English display name as found in the database before any translation was applied.
            /// </summary>
            public string name;
            /// <summary>
            /// English description text, fed through the regex rules on every translating pass.
            /// </summary>
            public string desp;
        }

        /// <summary>
        /// Maps a language code to the column used in every translation array, so a code's value
        /// must stay in step with the order of the strings in Names, TowerNames and each Rule. Keys
        /// match case-sensitively, and any code not listed here (English included) makes Apply
        /// restore English instead.
        /// </summary>
        static readonly Dictionary<string, int> LangIdx = new Dictionary<string, int> {
            { "ru", 0 },
            { "fr", 1 },
            { "es", 2 },
            { "pt", 3 }
        };

        /// <summary>
        /// English perk text keyed by prefabID. It is filled from the database asset and also used
        /// to look up live PerkManager entries, so a runtime perk is only translated when its
        /// prefabID exists in the database. If two database perks share a prefabID, the later one
        /// in the list overwrites the earlier.
        /// </summary>
        static readonly Dictionary<int, Original> perkOriginals = new Dictionary<int, Original>();
        /// <summary>
        /// English tower text keyed by prefabID, filled and used the same way as the perk cache but
        /// read from Tower_DB and the active tower list.
        /// </summary>
        static readonly Dictionary<int, Original> towerOriginals = new Dictionary<int, Original>();
        /// <summary>
        /// Keeps RestoreAll from being added to Application.quitting more than once across repeated
        /// Apply calls; without it each call would add another handler.
        /// </summary>
        static bool hookedQuit;

        // Perk names -> [ru, fr, es, pt]. Numbered titles ("Name IV") and prefixed
        // titles ("Prefix: Name") reuse the base name's translation.
        static readonly Dictionary<string, string[]> Names = new Dictionary<string, string[]> {
            { "Increase Damage", new[] { "Больше урона", "Dégâts accrus", "Más daño", "Mais dano" } },
            { "Increase Crit Chance", new[] { "Шанс крита", "Chance critique", "Prob. de crítico", "Chance de crítico" } },
            { "Increase Crit Damage", new[] { "Крит. урон", "Dégâts critiques", "Daño crítico", "Dano crítico" } },
            { "Increase Attack Speed", new[] { "Скорость атаки", "Vitesse d'attaque", "Velocidad de ataque", "Velocidade de ataque" } },
            { "Increase Blast Radius", new[] { "Радиус взрыва", "Rayon d'explosion", "Radio de explosión", "Raio de explosão" } },
            { "Increase Range", new[] { "Дальность", "Portée accrue", "Más alcance", "Mais alcance" } },
            { "Increase Kill Rewards", new[] { "Награда за убийства", "Primes de chasse", "Recompensas por bajas", "Recompensas por abate" } },
            { "Farming Output", new[] { "Урожайность", "Rendement agricole", "Producción agrícola", "Produção agrícola" } },
            { "Stronger Status Effects", new[] { "Сильные эффекты", "Effets renforcés", "Efectos potenciados", "Efeitos mais fortes" } },
            { "Slow All Power", new[] { "Сила замедления", "Puissance de ralenti", "Poder de ralentización", "Poder de lentidão" } },
            { "Strike Power", new[] { "Сила удара", "Puissance de frappe", "Poder de golpe", "Poder de ataque" } },
            { "Critical Buff Power", new[] { "Сила крит-бафа", "Puissance du buff critique", "Poder del buff crítico", "Poder do buff crítico" } },
            { "Repair Power", new[] { "Сила ремонта", "Puissance de réparation", "Poder de reparación", "Poder de reparo" } },
            { "Stun Power", new[] { "Сила оглушения", "Puissance d'étourdissement", "Poder de aturdimiento", "Poder de atordoamento" } },
            { "Ability Cooldown", new[] { "Перезарядка способностей", "Recharge des capacités", "Recarga de habilidades", "Recarga de habilidades" } },
            { "Farming Supplies", new[] { "Припасы с ферм", "Provisions de la ferme", "Suministros agrícolas", "Suprimentos da fazenda" } },
            { "Endless Training", new[] { "Бесконечная тренировка", "Entraînement sans fin", "Entrenamiento sin fin", "Treinamento sem fim" } },
            { "Wall Stockpile", new[] { "Запас баррикад", "Réserve de barricades", "Reserva de barricadas", "Estoque de barricadas" } },
            { "Steady Aim", new[] { "Твёрдая рука", "Visée assurée", "Puntería firme", "Mira firme" } },
            { "Marksman's Eye", new[] { "Глаз стрелка", "Œil du tireur", "Ojo de tiradora", "Olho de atiradora" } },
            { "Squad Commander", new[] { "Командир отряда", "Chef d'escouade", "Comandante de escuadra", "Comandante de esquadrão" } },
            { "Quick Reload", new[] { "Быстрая перезарядка", "Rechargement rapide", "Recarga rápida", "Recarga rápida" } },
            { "Killing Shot", new[] { "Смертельный выстрел", "Tir mortel", "Disparo letal", "Tiro letal" } },
            { "Magnum Rounds", new[] { "Патроны магнум", "Munitions magnum", "Balas mágnum", "Munição magnum" } },
            { "Battle-Hardened", new[] { "Закалка боем", "Aguerrie", "Curtida en batalla", "Veterana de guerra" } },
            { "Hollow Points", new[] { "Экспансивные пули", "Balles creuses", "Puntas huecas", "Balas expansivas" } },
            { "Lawkeeper", new[] { "Страж порядка", "Gardienne de l'ordre", "Guardiana de la ley", "Guardiã da lei" } },
            { "Tighter Choke", new[] { "Узкий чок", "Choke resserré", "Choke ajustado", "Choke fechado" } },
            { "Double Barrel", new[] { "Двустволка", "Double canon", "Doble cañón", "Cano duplo" } },
            { "Squad Encouragement", new[] { "Боевой задор", "Encouragement d'équipe", "Ánimo de escuadra", "Incentivo da equipe" } },
            { "Slug Loads", new[] { "Пулевые заряды", "Balles slug", "Cartuchos de posta", "Cartuchos de bala" } },
            { "Spread Shot", new[] { "Широкий разлёт", "Tir dispersé", "Disparo disperso", "Tiro espalhado" } },
            { "Magnum Shells", new[] { "Магнум-заряды", "Cartouches magnum", "Cartuchos mágnum", "Cartuchos magnum" } },
            { "Battle Hymn", new[] { "Боевой гимн", "Hymne de bataille", "Himno de batalla", "Hino de batalha" } },
            { "Ranged Shot", new[] { "Дальний выстрел", "Tir longue portée", "Disparo lejano", "Tiro de longo alcance" } },
            { "Buckshot Storm", new[] { "Шквал картечи", "Tempête de chevrotine", "Tormenta de perdigones", "Tempestade de chumbo" } },
            { "Stronger Flame", new[] { "Жаркое пламя", "Flamme renforcée", "Llama más fuerte", "Chama mais forte" } },
            { "Igniter", new[] { "Поджигатель", "Allumeuse", "Incendiaria", "Incendiária" } },
            { "Battle Spirit", new[] { "Боевой дух", "Esprit combatif", "Espíritu de batalla", "Espírito de batalha" } },
            { "Longer Reach", new[] { "Длинный язык пламени", "Portée étendue", "Mayor alcance", "Alcance maior" } },
            { "White Flame", new[] { "Белое пламя", "Flamme blanche", "Llama blanca", "Chama branca" } },
            { "Persistent Burn", new[] { "Стойкое горение", "Brûlure persistante", "Quemadura persistente", "Queimadura persistente" } },
            { "Phoenix Aura", new[] { "Аура феникса", "Aura du phénix", "Aura de fénix", "Aura de fênix" } },
            { "Plasma Stream", new[] { "Поток плазмы", "Jet de plasma", "Chorro de plasma", "Jato de plasma" } },
            { "Inferno", new[] { "Инферно", "Brasier", "Infierno", "Inferno" } },
            { "Static Charge", new[] { "Статический заряд", "Charge statique", "Carga estática", "Carga estática" } },
            { "Conducting Rod", new[] { "Громоотвод", "Tige conductrice", "Varilla conductora", "Haste condutora" } },
            { "Storm Caller", new[] { "Зов бури", "Invocatrice d'orage", "Invocatormentas", "Chamadora de tempestades" } },
            { "Shocking Touch", new[] { "Разряд", "Toucher électrique", "Toque eléctrico", "Toque elétrico" } },
            { "Fork Lightning", new[] { "Ветвистая молния", "Éclair ramifié", "Rayo bifurcado", "Raio ramificado" } },
            { "Tesla Coil", new[] { "Катушка Теслы", "Bobine Tesla", "Bobina de Tesla", "Bobina de Tesla" } },
            { "Tempest Aura", new[] { "Аура бури", "Aura de tempête", "Aura de tempestad", "Aura de tempestade" } },
            { "Cascade", new[] { "Каскад", "Cascade", "Cascada", "Cascata" } },
            { "Lightning Storm", new[] { "Грозовой шторм", "Orage électrique", "Tormenta eléctrica", "Tempestade de raios" } },
            { "Heavy Shells", new[] { "Тяжёлые снаряды", "Obus lourds", "Proyectiles pesados", "Projéteis pesados" } },
            { "Wider Shrapnel", new[] { "Широкая шрапнель", "Éclats élargis", "Metralla amplia", "Estilhaços amplos" } },
            { "Tactical Plan", new[] { "Тактический план", "Plan tactique", "Plan táctico", "Plano tático" } },
            { "Faster Loader", new[] { "Быстрое заряжание", "Chargement rapide", "Carga veloz", "Carregamento rápido" } },
            { "Bigger Explosion", new[] { "Мощнее взрыв", "Explosion accrue", "Explosión mayor", "Explosão maior" } },
            { "HE Rounds", new[] { "Фугасные снаряды", "Obus explosifs", "Proyectiles explosivos", "Projéteis explosivos" } },
            { "War Doctrine", new[] { "Военная доктрина", "Doctrine de guerre", "Doctrina de guerra", "Doutrina de guerra" } },
            { "Devastator", new[] { "Разрушитель", "Dévastatrice", "Devastadora", "Devastadora" } },
            { "Bigger Boom", new[] { "Бум побольше", "Plus gros boum", "Explosión más grande", "Bum maior" } },
            { "Lighter Charges", new[] { "Лёгкие заряды", "Charges allégées", "Cargas ligeras", "Cargas leves" } },
            { "Lucky Strike", new[] { "Счастливый выстрел", "Coup de chance", "Golpe de suerte", "Golpe de sorte" } },
            { "Cluster Bombs", new[] { "Кассетные бомбы", "Bombes à sous-munitions", "Bombas de racimo", "Bombas de fragmentação" } },
            { "Rapid Demolition", new[] { "Быстрый снос", "Démolition rapide", "Demolición rápida", "Demolição rápida" } },
            { "Tactical Nuke", new[] { "Тактический заряд", "Frappe tactique", "Bomba táctica", "Bomba tática" } },
            { "Lucky Streak", new[] { "Полоса удачи", "Série chanceuse", "Racha de suerte", "Maré de sorte" } },
            { "Carpet Bomber", new[] { "Ковровая бомбардировка", "Tapis de bombes", "Bombardeo de alfombra", "Bombardeio de saturação" } },
            { "Annihilation", new[] { "Аннигиляция", "Annihilation", "Aniquilación", "Aniquilação" } },
            { "Focused Beam", new[] { "Сфокусированный луч", "Rayon focalisé", "Rayo concentrado", "Feixe focado" } },
            { "Precise Targeting", new[] { "Точное наведение", "Ciblage précis", "Puntería precisa", "Mira precisa" } },
            { "Sniper's Focus", new[] { "Снайперская выдержка", "Concentration de sniper", "Enfoque de francotiradora", "Foco de franco-atiradora" } },
            { "Sniper Mode", new[] { "Режим снайпера", "Mode sniper", "Modo francotiradora", "Modo sniper" } },
            { "Continuous Wave", new[] { "Непрерывная волна", "Onde continue", "Onda continua", "Onda contínua" } },
            { "Devastating Crits", new[] { "Разящие криты", "Critiques dévastateurs", "Críticos devastadores", "Críticos devastadores" } },
            { "Calibrated Optics", new[] { "Калиброванная оптика", "Optique calibrée", "Óptica calibrada", "Óptica calibrada" } },
            { "Pulse Laser", new[] { "Импульсный лазер", "Laser à impulsions", "Láser de pulsos", "Laser de pulso" } },
            { "Death Ray", new[] { "Луч смерти", "Rayon de la mort", "Rayo de la muerte", "Raio da morte" } },
            { "Heavy Slug", new[] { "Тяжёлая пуля", "Balle lourde", "Bala pesada", "Bala pesada" } },
            { "Tungsten Core", new[] { "Вольфрамовый сердечник", "Cœur en tungstène", "Núcleo de tungsteno", "Núcleo de tungstênio" } },
            { "Master Marksman", new[] { "Мастер-стрелок", "Tireuse d'élite", "Tiradora maestra", "Atiradora mestre" } },
            { "Magnetic Acceleration", new[] { "Магнитный разгон", "Accélération magnétique", "Aceleración magnética", "Aceleração magnética" } },
            { "Subsonic Shell", new[] { "Дозвуковой снаряд", "Munition subsonique", "Proyectil subsónico", "Projétil subsônico" } },
            { "Anti-Material Rifle", new[] { "Антиматериальная винтовка", "Fusil antimatériel", "Rifle antimaterial", "Rifle antimaterial" } },
            { "Lethal Precision", new[] { "Смертельная точность", "Précision létale", "Precisión letal", "Precisão letal" } },
            { "Critical Bore", new[] { "Критический калибр", "Calibre critique", "Calibre crítico", "Calibre crítico" } },
            { "Railgun", new[] { "Рельсотрон", "Canon électromagnétique", "Cañón de riel", "Canhão de trilho" } },
            { "Field Comms", new[] { "Полевая связь", "Comms de terrain", "Comunicaciones de campo", "Comunicações de campo" } },
            { "Combat Drill", new[] { "Боевая муштра", "Exercice de combat", "Instrucción de combate", "Treino de combate" } },
            { "Tactical Coordination", new[] { "Тактическая координация", "Coordination tactique", "Coordinación táctica", "Coordenação tática" } },
            { "Inspire", new[] { "Воодушевление", "Inspiration", "Inspiración", "Inspiração" } },
            { "Strategic View", new[] { "Стратегический взгляд", "Vision stratégique", "Visión estratégica", "Visão estratégica" } },
            { "Defensive Tactics", new[] { "Оборонительная тактика", "Tactiques défensives", "Tácticas defensivas", "Táticas defensivas" } },
            { "Veteran Commander", new[] { "Опытный командир", "Commandante vétéran", "Comandante veterana", "Comandante veterana" } },
            { "Battle Aura", new[] { "Боевая аура", "Aura de bataille", "Aura de batalla", "Aura de batalha" } },
            { "Leader of the Pack", new[] { "Вожак стаи", "Cheffe de meute", "Líder de la manada", "Líder da matilha" } },
            { "Heavy Munitions", new[] { "Тяжёлые боеприпасы", "Munitions lourdes", "Municiones pesadas", "Munições pesadas" } },
            { "Shock Wave", new[] { "Ударная волна", "Onde de choc", "Onda de choque", "Onda de choque" } },
            { "Field Marshal", new[] { "Фельдмаршал", "Maréchale", "Mariscala de campo", "Marechal de campo" } },
            { "Crater Maker", new[] { "Создатель кратеров", "Faiseuse de cratères", "Hacedora de cráteres", "Fazedora de crateras" } },
            { "Concussive", new[] { "Контузия", "Commotion", "Conmoción", "Concussão" } },
            { "Apocalypse Shell", new[] { "Снаряд апокалипсиса", "Obus de l'apocalypse", "Proyectil apocalíptico", "Projétil do apocalipse" } },
            { "Supreme Commander", new[] { "Верховный командующий", "Commandante suprême", "Comandante suprema", "Comandante suprema" } },
            { "Shock and Awe", new[] { "Шок и трепет", "Choc et effroi", "Conmoción y pavor", "Choque e pavor" } },
            { "End of Days", new[] { "Конец времён", "Fin des temps", "Fin de los días", "Fim dos dias" } }
        };

        // Base perk name followed by a Roman numeral (I..X).
        static readonly Regex RomanSuffix = new Regex(@"^(.*?)\s+((?:X|IX|IV|V?I{0,3}))$");

        // Tower titles (descriptions are translated by Rules below).
        static readonly Dictionary<string, string[]> TowerNames = new Dictionary<string, string[]> {
            { "Resource Tower", new[] { "Ресурсная башня", "Tour de ressources", "Torre de recursos", "Torre de recursos" } },
            { "Mine", new[] { "Мина", "Mine", "Mina", "Mina" } },
            { "Block", new[] { "Заграждение", "Barricade", "Barricada", "Barricada" } },
            { "Farm", new[] { "Ферма", "Ferme", "Granja", "Fazenda" } }
        };

        // {0} ru  {1} fr  {2} es  {3} pt. Applied in order; captures substitute into
        // the translation.
        static readonly Rule[] Rules = {
            // Upgrade and stock tower descriptions
            new Rule(@"\+1 max wall per purchase\. Each level costs 20% more\. Starts at 5, up to 20\. Paid in Supplies\.",
                "+1 к лимиту баррикад за покупку. Каждый уровень дороже на 20%. Начало: 5, максимум 20. Оплата припасами.",
                "+1 barricade max par achat. Chaque niveau coûte 20 % de plus. Départ à 5, jusqu'à 20. Payé en provisions.",
                "+1 barricada máx. por compra. Cada nivel cuesta un 20% más. Empieza en 5, hasta 20. Se paga con suministros.",
                "+1 barricada máx. por compra. Cada nível custa 20% a mais. Começa em 5, até 20. Pago com suprimentos."),
            new Rule(@"A single target tower with chance to deal critical damage with each attack\.",
                "Башня одиночных целей с шансом критического урона при каждой атаке.",
                "Tour monocible avec une chance d'infliger des dégâts critiques à chaque attaque.",
                "Torre de objetivo único con probabilidad de daño crítico en cada ataque.",
                "Torre de alvo único com chance de dano crítico a cada ataque."),
            new Rule(@"A standard cannon turret with decent damage and range\. Deal aoe damage\.",
                "Стандартная пушка с достойным уроном и дальностью. Наносит урон по площади.",
                "Canon standard aux dégâts et à la portée corrects. Inflige des dégâts de zone.",
                "Cañón estándar con buen daño y alcance. Inflige daño en área.",
                "Canhão padrão com bom dano e alcance. Causa dano em área."),
            new Rule(@"Deal damage over time\. Ideal for fast moving unit\.",
                "Наносит периодический урон. Идеальна против быстрых целей.",
                "Inflige des dégâts sur la durée. Idéale contre les unités rapides.",
                "Inflige daño continuo. Ideal contra unidades rápidas.",
                "Causa dano contínuo. Ideal contra unidades rápidas."),
            new Rule(@"A tower that slow down all hostile within range",
                "Башня, замедляющая всех врагов в радиусе действия",
                "Tour qui ralentit tous les ennemis à portée",
                "Torre que ralentiza a todos los enemigos a su alcance",
                "Torre que deixa lentos todos os inimigos no alcance"),
            new Rule(@"Buff the range of all friendly towers in range\.",
                "Увеличивает дальность всех дружественных башен в радиусе действия.",
                "Augmente la portée de toutes les tours alliées à proximité.",
                "Aumenta el alcance de todas las torres aliadas cercanas.",
                "Aumenta o alcance de todas as torres aliadas próximas."),
            new Rule(@"Generate resource over time",
                "Приносит ресурсы со временем",
                "Génère des ressources au fil du temps",
                "Genera recursos con el tiempo",
                "Gera recursos ao longo do tempo"),
            new Rule(@"Explode when approach by a creep, causing high AOE damage",
                "Взрывается при приближении врага, нанося высокий урон по площади",
                "Explose à l'approche d'un ennemi, infligeant de lourds dégâts de zone",
                "Explota cuando un enemigo se acerca, causando gran daño en área",
                "Explode quando um inimigo se aproxima, causando alto dano em área"),
            new Rule(@"Just a structure to occupy a space on the grid\.",
                "Просто постройка, занимающая клетку на поле.",
                "Simple structure occupant une case de la grille.",
                "Una simple estructura que ocupa un espacio en la cuadrícula.",
                "Apenas uma estrutura para ocupar um espaço no campo."),

            // Farm and upgrade descriptions
            new Rule(@"Bambi's crops keep the survivors fed and motivated(?: \u2014|:) steadily generates Survivor Points\.",
                "Грядки Bambi кормят и подбадривают выживших: стабильно приносит очки выживших (SP).",
                "Les cultures de Bambi nourrissent et motivent les survivantes : génère régulièrement des SP.",
                "Los cultivos de Bambi mantienen alimentadas y motivadas a las supervivientes: genera SP de forma constante.",
                "As plantações da Bambi mantêm as sobreviventes alimentadas e motivadas: gera SP continuamente."),
            new Rule(@"Strengthens the Repair ability's healing\. \(Abilities arrive in a future update\.\)",
                "Усиливает лечение способности «Ремонт». (Способности появятся в будущем обновлении.)",
                "Renforce les soins de la capacité Réparation. (Les capacités arrivent dans une future mise à jour.)",
                "Potencia la curación de la habilidad Reparar. (Las habilidades llegarán en una futura actualización.)",
                "Fortalece a cura da habilidade Reparar. (As habilidades chegam em uma atualização futura.)"),
            new Rule(@"\+1% damage for (\w+)'s tower per purchase\. Can be bought again and again(?: \u2014|,) forever\.",
                "+1% урона башне $1 за каждую покупку. Можно покупать снова и снова, бесконечно.",
                "+1% de dégâts pour la tour de $1 par achat. Achetable encore et encore, pour toujours.",
                "+1% de daño para la torre de $1 por compra. Se puede comprar una y otra vez, para siempre.",
                "+1% de dano para a torre de $1 por compra. Pode ser comprado de novo e de novo, para sempre."),
            new Rule(@"Bambi preserves part of every harvest: farms also produce 5 Supplies per cycle \(boosted by the Farming column\)\.",
                "Bambi сохраняет часть каждого урожая: фермы также приносят 5 припасов за цикл (усиливается колонкой «Урожайность»).",
                "Bambi conserve une partie de chaque récolte : les fermes produisent aussi 5 provisions par cycle (renforcé par la colonne agricole).",
                "Bambi conserva parte de cada cosecha: las granjas también producen 5 suministros por ciclo (potenciado por la columna agrícola).",
                "Bambi preserva parte de cada colheita: as fazendas também produzem 5 suprimentos por ciclo (ampliado pela coluna agrícola)."),
            new Rule(@"Also clears 2 more farm plots \(5-6\)\.",
                "Также расчищает 2 новые грядки (5-6).",
                "Débloque aussi 2 parcelles de plus (5-6).",
                "También despeja 2 parcelas más (5-6).",
                "Também libera 2 canteiros a mais (5-6)."),
            new Rule(@"Also clears 2 more farm plots \(7-8\)\.",
                "Также расчищает 2 новые грядки (7-8).",
                "Débloque aussi 2 parcelles de plus (7-8).",
                "También despeja 2 parcelas más (7-8).",
                "Também libera 2 canteiros a mais (7-8)."),

            // Global stat lines
            new Rule(@"\+([\d.]+)% Survivor Points & Supplies from Farm output",
                "+$1% очков выживших (SP) и припасов с ферм",
                "+$1% de SP et de provisions produits par les fermes",
                "+$1% de SP y suministros de las granjas",
                "+$1% de SP e suprimentos das fazendas"),
            new Rule(@"\+([\d.]+)% Survivor Points from every kill",
                "+$1% очков выживших (SP) за каждое убийство",
                "+$1% de SP pour chaque élimination",
                "+$1% de SP por cada baja",
                "+$1% de SP por cada abate"),
            new Rule(@"Effects last \+([\d.]+)% longer, \+([\d.]+)% damage, \+([\d.]+)% range, \+([\d.]+)% crit chance for all status effects \(slows, burns, stuns & buffs\)",
                "Эффекты длятся на $1% дольше, +$2% урона, +$3% дальности, +$4% шанса крита для всех эффектов (замедления, горение, оглушения и бафы)",
                "Les effets durent $1% plus longtemps, +$2% dégâts, +$3% portée, +$4% chance critique pour tous les effets (ralentis, brûlures, étourdissements et buffs)",
                "Los efectos duran un $1% más, +$2% daño, +$3% alcance, +$4% prob. de crítico para todos los efectos (ralentización, quemadura, aturdimiento y buffs)",
                "Os efeitos duram $1% mais, +$2% dano, +$3% alcance, +$4% chance de crítico para todos os efeitos (lentidão, queimadura, atordoamento e buffs)"),
            new Rule(@"Effects last \+([\d.]+)% longer for all status effects",
                "Все эффекты длятся на $1% дольше",
                "Tous les effets durent $1% plus longtemps",
                "Todos los efectos duran un $1% más",
                "Todos os efeitos duram $1% mais"),
            new Rule(@"Recharges ([\d.]+)% faster for all abilities",
                "Все способности перезаряжаются на $1% быстрее",
                "Toutes les capacités rechargent $1% plus vite",
                "Todas las habilidades se recargan un $1% más rápido",
                "Todas as habilidades recarregam $1% mais rápido"),
            new Rule(@"Column total: recharges ([\d.]+)% faster",
                "Итог колонки: перезарядка на $1% быстрее",
                "Total de la colonne : recharge $1% plus vite",
                "Total de la columna: recarga un $1% más rápido",
                "Total da coluna: recarrega $1% mais rápido"),
            new Rule(@"Column total: fires ([\d.]+)% faster",
                "Итог колонки: стрельба на $1% быстрее",
                "Total de la colonne : tire $1% plus vite",
                "Total de la columna: dispara un $1% más rápido",
                "Total da coluna: atira $1% mais rápido"),
            new Rule(@"Column total: \+([\d.]+)× crit damage",
                "Итог колонки: +$1× крит. урона",
                "Total de la colonne : +$1× dégâts critiques",
                "Total de la columna: +$1× daño crítico",
                "Total da coluna: +$1× dano crítico"),
            new Rule(@"Column total: \+([\d.]+)%",
                "Итог колонки: +$1%",
                "Total de la colonne : +$1%",
                "Total de la columna: +$1%",
                "Total da coluna: +$1%"),

            // Per-column stat wording; specific rules BEFORE the generic ones.
            new Rule(@"fires ([\d.]+)% faster", "стреляет на $1% быстрее", "tire $1% plus vite", "dispara un $1% más rápido", "atira $1% mais rápido"),
            new Rule(@"\+([\d.]+)% damage", "+$1% урона", "+$1% dégâts", "+$1% daño", "+$1% dano"),
            new Rule(@"\+([\d.]+)% crit chance \(flat\)", "+$1% шанса крита (плоский бонус)", "+$1% chance critique (fixe)", "+$1% prob. de crítico (fijo)", "+$1% chance de crítico (fixo)"),
            new Rule(@"\+([\d.]+)% crit chance", "+$1% шанса крита", "+$1% chance critique", "+$1% prob. de crítico", "+$1% chance de crítico"),
            new Rule(@"\+([\d.]+)× crit damage", "+$1× крит. урона", "+$1× dégâts critiques", "+$1× daño crítico", "+$1× dano crítico"),
            new Rule(@"\+([\d.]+)% blast radius", "+$1% радиуса взрыва", "+$1% rayon d'explosion", "+$1% radio de explosión", "+$1% raio de explosão"),
            new Rule(@"\+([\d.]+)% range", "+$1% дальности", "+$1% portée", "+$1% alcance", "+$1% alcance"),
            new Rule(@"-([\d.]+)% on-hit effect chance", "-$1% шанса эффекта при попадании", "-$1% chance d'effet à l'impact", "-$1% prob. de efecto al impactar", "-$1% chance de efeito no acerto"),
            new Rule(@"\+([\d.]+)% on-hit effect chance", "+$1% шанса эффекта при попадании", "+$1% chance d'effet à l'impact", "+$1% prob. de efecto al impactar", "+$1% chance de efeito no acerto"),
            new Rule(@"attacks apply (.+?) on hit", "атаки накладывают $1 при попадании", "les attaques appliquent $1 à l'impact", "los ataques aplican $1 al impactar", "os ataques aplicam $1 no acerto"),

            // Closing "for ..." clauses.
            new Rule(@"for all girls and your turret", "для всех девушек и вашей турели", "pour toutes les filles et votre tourelle", "para todas las chicas y tu torreta", "para todas as garotas e a sua torreta"),
            new Rule(@"for Misha, Bambi, Ember, Selene & Mines", "для Misha, Bambi, Ember, Selene и мин", "pour Misha, Bambi, Ember, Selene et les mines", "para Misha, Bambi, Ember, Selene y las minas", "para Misha, Bambi, Ember, Selene e as minas"),
            new Rule(@"for Ember, Val & the MC turret", "для Ember, Val и турели MC", "pour Ember, Val et la tourelle du MC", "para Ember, Val y la torreta del MC", "para Ember, Val e a torreta do MC"),
            new Rule(@"for Slow All\b", "для «Общего замедления»", "pour Ralenti général", "para Ralentizar todo", "para Lentidão geral"),
            new Rule(@"for Strike\b", "для «Удара»", "pour Frappe", "para Golpe", "para Ataque"),
            new Rule(@"for Stun\b", "для «Оглушения»", "pour Étourdissement", "para Aturdimiento", "para Atordoamento"),
            new Rule(@"for Critical Buff\b", "для «Крит-бафа»", "pour Buff critique", "para Buff crítico", "para Buff crítico"),
            // Names LAST: specific clauses above already consumed their own.
            new Rule(@"for ([A-Z][a-zA-Z]+)\.", "для $1.", "pour $1.", "para $1.", "para $1.")
        };

        /// <summary>
        /// Entry point for a language change. It caches English on the first successful call, then
        /// either restores English or rewrites the database assets and the live objects for the
        /// given code.
        /// </summary>
        public static void Apply(string code)
        {
            // Runtime only: the DB assets are project assets, so editor passes
            // must NOT bake translated text into them.
            if (!Application.isPlaying)
                return;

            // Both assets are loaded from the Resources folder by path, and the same loaded
            // objects are what RestoreAll later writes English back into.
            var perkDb = Resources.Load<Perk_DB>("DB/PerkDB");
            var towerDb = Resources.Load<Tower_DB>("DB/TowerDB");
            // Without both databases there is nothing to cache or translate, so the call does
            // nothing at all: no quit hook, no snapshot, no label update.
            if (perkDb == null || towerDb == null)
                return;

            // The quit hook is registered only after the databases are known to load, so quitting
            // restores text only when a pass could have changed it.
            if (!hookedQuit) {
                Application.quitting += RestoreAll;
                hookedQuit = true;
            }
            // The snapshot must be taken before any translation below writes to the assets,
            // otherwise translated text would be cached as the English source.
            CacheOriginals(perkDb, towerDb);
            // The HUD advance button label follows the current language.
            UIHUDButton.spawnButtonLabel = LocalizationTable.Get("hud.advance");

            // Column index into the translation arrays, 0 to 3, taken from LangIdx.
            int li;
            // The label line above runs before this check, so the HUD button is refreshed for
            // English and for unlisted codes too, not only for translated languages.
            if (!LangIdx.TryGetValue(code, out li)) {
                // Not a translated language: restore the cached English originals now.
                RestoreAll();
                // Nothing further is translated for this code; the restore has already written
                // English into both the assets and the live lists.
                return;
            }

            // DB records.
            foreach (var perk in perkDb.perkList) {
                // Null slots in the database list are skipped rather than cached or translated.
                if (perk == null) continue;
                Original o;
                // Perks missing from the snapshot, such as entries added after the first Apply,
                // are left untouched in whatever language they already hold.
                if (!perkOriginals.TryGetValue(perk.prefabID, out o)) continue;
                // Translation always starts from the cached English, e.g. switching from ru to fr
                // turns the English "Increase Damage" into "Dégâts accrus" rather than trying to
                // translate the Russian text.
                perk.name = TranslateName(o.name, li);
                perk.desp = TranslateDesp(o.desp, li);
            }
            foreach (var tower in towerDb.towerList) {
                if (tower == null) continue;
                Original o;
                if (!towerOriginals.TryGetValue(tower.prefabID, out o)) continue;
                // Tower titles use their own small table and are matched exactly, without the
                // prefix or numeral handling used for perk names.
                tower.unitName = TranslateTowerName(o.name, li);
                tower.desp = TranslateDesp(o.desp, li);
            }

            // Runtime lists: the live perk manager and the active towers.
            var mgr = UnityEngine.Object.FindFirstObjectByType<PerkManager>();
            // The live perk list is separate from the database asset, so it is rewritten as well;
            // if no PerkManager exists in the loaded scenes, only the assets change.
            if (mgr != null && mgr.perkList != null) {
                foreach (var perk in mgr.perkList) {
                    if (perk == null) continue;
                    Original o;
                    if (!perkOriginals.TryGetValue(perk.prefabID, out o)) continue;
                    perk.name = TranslateName(o.name, li);
                    perk.desp = TranslateDesp(o.desp, li);
                }
            }
            // Towers already placed carry their own name and description fields, so they are
            // updated here as well as in the database; a null result from the manager skips this
            // step.
            var towers = TowerManager.GetActiveTowerList();
            if (towers != null) {
                foreach (var tower in towers) {
                    if (tower == null) continue;
                    Original o;
                    if (!towerOriginals.TryGetValue(tower.prefabID, out o)) continue;
                    tower.unitName = TranslateTowerName(o.name, li);
                    tower.desp = TranslateDesp(o.desp, li);
                }
            }
        }

        // Quit hook and the switch back to English: hand the English originals back
        // to the runtime lists and the DB assets.
        static void RestoreAll()
        {
            // An empty perk snapshot means Apply never got past loading the databases, so there is
            // no English to write back; this also makes calls before the first Apply harmless.
            if (perkOriginals.Count == 0)
                return;

            // Live objects are only looked up while the game is running; outside play mode only
            // the database assets are reset.
            if (Application.isPlaying)
                RestoreRuntime();

            // Strip the active language's text back out of the DB assets.
            var perkDb = Resources.Load<Perk_DB>("DB/PerkDB");
            // The databases are loaded again instead of being passed in, since this method also
            // runs as the quit handler, which receives no arguments.
            var towerDb = Resources.Load<Tower_DB>("DB/TowerDB");
            // Each database is restored independently, so a missing tower database does not stop
            // the perk database from being reset.
            if (perkDb != null) {
                foreach (var perk in perkDb.perkList) {
                    if (perk == null) continue;
                    Original o;
                    if (!perkOriginals.TryGetValue(perk.prefabID, out o)) continue;
                    perk.name = o.name;
                    perk.desp = o.desp;
                }
            }
            if (towerDb != null) {
                foreach (var tower in towerDb.towerList) {
                    if (tower == null) continue;
                    Original o;
                    if (!towerOriginals.TryGetValue(tower.prefabID, out o)) continue;
                    tower.unitName = o.name;
                    tower.desp = o.desp;
                }
            }
        }

        // The live half of RestoreAll(): hand the runtime lists back their English.
        static void RestoreRuntime()
        {
            // Finds the current PerkManager instance; if it is absent or its list is null, perk
            // restoration is skipped and towers are still handled below.
            var mgr = UnityEngine.Object.FindFirstObjectByType<PerkManager>();
            if (mgr != null && mgr.perkList != null) {
                foreach (var perk in mgr.perkList) {
                    if (perk == null) continue;
                    Original o;
                    if (!perkOriginals.TryGetValue(perk.prefabID, out o)) continue;
                    perk.name = o.name;
                    perk.desp = o.desp;
                }
            }
            // Active towers get their English back by prefabID, the same key used when they were
            // translated in Apply.
            var towers = TowerManager.GetActiveTowerList();
            if (towers != null) {
                foreach (var tower in towers) {
                    if (tower == null) continue;
                    Original o;
                    if (!towerOriginals.TryGetValue(tower.prefabID, out o)) continue;
                    tower.unitName = o.name;
                    tower.desp = o.desp;
                }
            }
        }

        // Cached once, on the first Apply, while the DB text is still English.
        static void CacheOriginals(Perk_DB perkDb, Tower_DB towerDb)
        {
            // Caching happens only while the perk snapshot is empty, so the first Apply that gets
            // this far fixes the English source for the rest of the session.
            if (perkOriginals.Count > 0) return;
            foreach (var perk in perkDb.perkList) {
                if (perk == null) continue;
                // The indexer assignment means a repeated prefabID replaces the earlier entry
                // instead of throwing, as Add would.
                perkOriginals[perk.prefabID] = new Original { name = perk.name, desp = perk.desp };
            }
            foreach (var tower in towerDb.towerList) {
                if (tower == null) continue;
                // Tower snapshots come from unitName, which Apply and the restore methods also
                // write to.
                towerOriginals[tower.prefabID] = new Original { name = tower.unitName, desp = tower.desp };
            }
        }

        /// <summary>
        /// Resolves a perk name in three steps: an exact match in Names, then a "Prefix: Name" form
        /// whose part after the separator matches exactly, then a "Name numeral" form. A name
        /// matching none is returned as English, and a prefix combined with a numeral (e.g.
        /// "Prefix: Increase Damage II") matches no step and stays English.
        /// </summary>
        static string TranslateName(string en, int li)
        {
            // Null and empty names are passed through unchanged so the lookups below never see a
            // null key.
            if (string.IsNullOrEmpty(en)) return en;
            string[] t;
            // Exact title match, e.g. "Steady Aim" with index 2 gives "Puntería firme".
            if (Names.TryGetValue(en, out t)) return t[li];
            // Only the first ": " is treated as the separator, and a separator at index 0 is
            // ignored because no prefix would remain.
            int sep = en.IndexOf(": ");
            // The prefix and separator are kept as written and only the part after them is
            // translated, e.g. "X: Inferno" with index 1 gives "X: Brasier".
            if (sep > 0 && Names.TryGetValue(en.Substring(sep + 2), out t))
                return en.Substring(0, sep + 2) + t[li];
            var m = RomanSuffix.Match(en);
            string[] bt;
            // The length check rejects the case where the numeral group matched empty, which
            // happens for a name ending in whitespace such as "Inferno ". For "Increase Damage IV"
            // the lazy first group grows until the remainder is " IV", giving base "Increase
            // Damage" and, with index 0, "Больше урона IV".
            if (m.Success && m.Groups[2].Value.Length > 0 && Names.TryGetValue(m.Groups[1].Value, out bt))
                return bt[li] + " " + m.Groups[2].Value;
            // Unknown names, including numerals on a base that is not in Names, fall back to the
            // English text.
            return en;
        }

        /// <summary>
        /// Exact-match lookup of a tower title in TowerNames, returning the English text when the
        /// title has no entry.
        /// </summary>
        static string TranslateTowerName(string en, int li)
        {
            string[] t;
            // "Farm" with index 3 becomes "Fazenda"; a title with extra words such as "Farm II"
            // has no entry and is left as is.
            return TowerNames.TryGetValue(en, out t) ? t[li] : en;
        }

        /// <summary>
        /// Rewrites a description by running every rule in order over the output of the previous
        /// one, so later rules see text that earlier rules already translated. Specific patterns
        /// are listed before general ones for this reason: the "(flat)" crit rule has to run before
        /// the plain crit rule, or the plain one would consume the number and leave "(flat)" in
        /// English.
        /// </summary>
        static string TranslateDesp(string en, int li)
        {
            // Null and empty descriptions are returned as given.
            if (string.IsNullOrEmpty(en)) return en;
            string text = en;
            // Regex.Replace rewrites every match of a rule, not just the first, and $1..$4 in the
            // replacement bring the captured numbers or names across. For "+12.5% damage for
            // Ember." with index 0, the damage rule yields "+12.5% урона for Ember." and the final
            // "for Name." rule then yields "+12.5% урона для Ember.".
            for (int i = 0; i < Rules.Length; ++i)
                text = Rules[i].rx.Replace(text, Rules[i].repl[li]);
            return text;
        }

        /// <summary>
        /// One description rewrite: a compiled pattern plus its replacement strings, one per
        /// language index.
        /// </summary>
        class Rule
        {
            /// <summary>
            /// Built with default options, so matching is case-sensitive and "." or "\s" follow
            /// normal .NET regex rules.
            /// </summary>
            public Regex rx;
            /// <summary>
            /// Indexed by the LangIdx value, so each rule needs a replacement at every index from 0
            /// to 3, in the ru, fr, es, pt order.
            /// </summary>
            public string[] repl;
            /// <summary>
            /// The params array keeps the argument order as given, which is what ties each string
            /// to its language index.
            /// </summary>
            public Rule(string pattern, params string[] replacements) { rx = new Regex(pattern); repl = replacements; }
        }
    }
}
