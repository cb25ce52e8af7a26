/*
 * Holds the key-binding catalogue and its text conversions for a launcher's two input engines,
 * Vodka and LarpCity. Actions joins a shared action list with per-engine extras. For Vodka only,
 * it also lays a control scheme's labels and default keys over them. Normalize is the one key-list
 * validator: Build sends every written value through it, and ReadVodkaIni sends every value it
 * reads. Build and ReadVodkaIni also share the same percent-to-factor rule for aim sensitivity, so
 * they convert it both ways. Migrate fills an empty ControllerScheme once and rewrites saved Vodka
 * keys to fit it. Conflicts and VirtualKey support editing.
 */
namespace TorveLio;

using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

public static class KeyBindings
{
    /// <summary>
    /// The Id values here must also be keys of SchemeActions and SchemeDefaults. Actions indexes
    /// both dictionaries with whatever SchemeOrDefault returns and does not check first.
    /// </summary>
    public static readonly (string Id, string Scheme)[] Schemes =
    {
        ("padrao", "Padrão"),
        ("classico", "Clássico"),
        ("canhoto", "Canhoto (só para controle)")
    };

    /// <summary>
    /// Per-scheme overrides for the ten face, shoulder, trigger and stick buttons, given as
    /// (section, label). In each label, actions are separated by " · ". First takes the text before
    /// the first separator as the short name used in conflict messages.
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, (string Section, string Action)>> SchemeActions = new()
    {
        ["padrao"] = new()
        {
            ["A"] = ("Ações", "Pular/escalar · Bloquear/esquivar · Freio de mão · Emergir · Abrir paraquedas · Confirmar no menu"),
            ["B"] = ("Ações", "Agachar/descansar · Farol · Virar à direita (avião) · Pulo (bicicleta) · Voltar no menu"),
            ["X"] = ("Ações", "Corpo a corpo · Socar/chutar · Virar à esquerda (avião)"),
            ["Y"] = ("Ações", "Interagir · Troca rápida de arma · Sair do veículo · Soltar paraquedas"),
            ["LB"] = ("Ações", "Sacar/guardar arma · Inventário"),
            ["RB"] = ("Ações", "Proteger-se · Atirar do veículo · Mergulhar"),
            ["LT"] = ("Ações", "Mirar/interagir · Frear/dar ré · Desacelerar"),
            ["RT"] = ("Ações", "Atirar · Acelerar · Agarrar (corpo a corpo)"),
            ["LS"] = ("Ações", "Correr · Buzina/nitro · Trem de pouso · Nadar mais rápido"),
            ["RS"] = ("Ações", "Olhar para trás · Zoom/rastro do arremesso")
        },
        ["classico"] = new()
        {
            ["A"] = ("Ações", "Correr · Freio de mão · Nadar mais rápido · Abrir paraquedas · Pedalar (bicicleta) · Confirmar no menu"),
            ["B"] = ("Ações", "Corpo a corpo · Socar/chutar · Virar à direita (avião) · Voltar no menu"),
            ["X"] = ("Ações", "Pular/escalar · Bloquear/esquivar · Farol · Emergir · Virar à esquerda (avião) · Pulo (bicicleta)"),
            ["Y"] = ("Ações", "Interagir · Troca rápida de arma · Sair do veículo · Soltar paraquedas"),
            ["LB"] = ("Ações", "Sacar/guardar arma · Inventário"),
            ["RB"] = ("Ações", "Proteger-se · Atirar do veículo · Mergulhar"),
            ["LT"] = ("Ações", "Mirar/interagir · Frear/dar ré · Desacelerar"),
            ["RT"] = ("Ações", "Atirar · Acelerar · Agarrar (corpo a corpo)"),
            ["LS"] = ("Ações", "Agachar · Buzina/nitro · Trem de pouso · Buzinar (bicicleta)"),
            ["RS"] = ("Ações", "Olhar para trás · Zoom/rastro do arremesso")
        },
        ["canhoto"] = new()
        {
            ["A"] = ("Ações", "Pular/escalar · Bloquear/esquivar · Freio de mão · Emergir · Abrir paraquedas · Confirmar no menu"),
            ["B"] = ("Ações", "Agachar/descansar · Farol · Virar à direita (avião) · Pulo (bicicleta) · Voltar no menu"),
            ["X"] = ("Ações", "Corpo a corpo · Socar/chutar · Virar à esquerda (avião)"),
            ["Y"] = ("Ações", "Interagir · Troca rápida de arma · Sair do veículo · Soltar paraquedas"),
            ["LB"] = ("Ações", "Proteger-se · Atirar (veículo e avião) · Mergulhar"),
            ["RB"] = ("Ações", "Sacar/guardar arma · Inventário"),
            ["LT"] = ("Ações", "Atirar · Acelerar · Agarrar (corpo a corpo)"),
            ["RT"] = ("Ações", "Mirar/interagir · Frear/dar ré · Desacelerar"),
            ["LS"] = ("Ações", "Olhar para trás · Zoom/rastro do arremesso"),
            ["RS"] = ("Ações", "Correr · Buzina/nitro · Trem de pouso · Nadar mais rápido")
        }
    };

    /// <summary>
    /// Label replacements that apply in every Vodka scheme. Only the Action text changes; each
    /// entry keeps the Section from its base KeyAction.
    /// </summary>
    static readonly Dictionary<string, string> CommonActions = new()
    {
        ["DpadUp"] = "Celular/aplicativo Wainx · Aumentar zoom da mira",
        ["DpadDown"] = "Objetivo/minimapa · Navegação rápida · Diminuir zoom da mira",
        ["DpadLeft"] = "Rádio · Alternar ombro · Seta esquerda",
        ["DpadRight"] = "Menu do parceiro · Detonar explosivos · Seta direita",
        ["Menu"] = "Pausar",
        ["View"] = "Mapa",
        ["Focus"] = "Foco (os dois analógicos juntos, L3 + R3)"
    };

    /// <summary>
    /// Scheme-specific default keys that win over KeyAction.Default. "classico" is empty on
    /// purpose, so it falls back to the base defaults. Example: under "padrao", A defaults to
    /// "Space, Enter" rather than "Shift, Enter".
    /// </summary>
    static readonly Dictionary<string, Dictionary<string, string>> SchemeDefaults = new()
    {
        ["padrao"] = new()
        {
            ["A"] = "Space, Enter",
            ["B"] = "Ctrl, Backspace",
            ["X"] = "R",
            ["LS"] = "Shift",
            ["Dive"] = "none"
        },
        ["classico"] = new(),
        ["canhoto"] = new()
        {
            ["A"] = "Space, Enter",
            ["B"] = "Ctrl, Backspace",
            ["X"] = "R",
            ["RS"] = "Shift",
            ["LS"] = "C, Mouse3",
            ["LB"] = "Q, Mouse5",
            ["RB"] = "Tab",
            ["LT"] = "Mouse1",
            ["RT"] = "Mouse2",
            ["Dive"] = "none"
        }
    };

    /// <summary>
    /// Any id not listed in Schemes, including null or empty, becomes "padrao". That means a scheme
    /// lookup never misses its dictionaries.
    /// </summary>
    public static string SchemeOrDefault(string scheme) =>
        Schemes.Any(item => item.Id == scheme) ? scheme : "padrao";

    /// <summary>
    /// Actions present in both engines. The positional fields are id, section, label, a controller
    /// label, then the default key list. The ids must stay unique across Shared plus either extras
    /// array, because Build turns them into a dictionary.
    /// </summary>
    static readonly KeyAction[] Shared =
    {
        new("MoveUp", "Movimento", "Avançar / acelerar", "Analógico E ↑", "W"),
        new("MoveDown", "Movimento", "Recuar / frear", "Analógico E ↓", "S"),
        new("MoveLeft", "Movimento", "Mover / virar à esquerda", "Analógico E ←", "A"),
        new("MoveRight", "Movimento", "Mover / virar à direita", "Analógico E →", "D"),
        new("A", "Ações", "Correr / confirmar", "A / ×", "Shift, Enter"),
        new("B", "Ações", "Recarregar / voltar", "B / ○", "R, Backspace"),
        new("X", "Ações", "Pular / ataque corpo a corpo", "X / □", "Space, X"),
        new("Y", "Ações", "Entrar ou sair do veículo", "Y / △", "F"),
        new("LB", "Ações", "Roda de armas", "LB / L1", "Tab"),
        new("RB", "Ações", "Cobertura", "RB / R1", "Q, Mouse5"),
        new("LT", "Ações", "Mirar", "LT / L2", "Mouse2"),
        new("RT", "Ações", "Atirar", "RT / R2", "Mouse1"),
        new("LS", "Ações", "Agachar", "LS / L3", "Ctrl"),
        new("RS", "Ações", "Olhar para trás", "RS / R3", "C, Mouse3"),
        new("DpadUp", "Direcional", "Direcional para cima", "Direcional ↑", "Up"),
        new("DpadDown", "Direcional", "Direcional para baixo", "Direcional ↓", "Down"),
        new("DpadLeft", "Direcional", "Direcional para a esquerda", "Direcional ←", "Left"),
        new("DpadRight", "Direcional", "Direcional para a direita / interagir", "Direcional →", "E, Right"),
        new("Menu", "Menu", "Pausa e menu", "Menu / Options", "Esc"),
        new("View", "Menu", "Visão / câmera", "View / Touchpad", "V"),
        new("Focus", "Ações", "Foco / especial", "LS + RS", "CapsLock, Mouse4"),
        new("RightStickMouse", "Câmera", "Mouse como analógico direito", "Analógico D", "Alt"),
        new("Headlights", "Veículos", "Alternar faróis", "Contextual", "H"),
        new("Handbrake", "Veículos", "Freio de mão", "Contextual", "Space")
    };

    /// <summary>
    /// Extra actions for Vodka only. A default of "none" means no key is bound.
    /// </summary>
    static readonly KeyAction[] VodkaExtras =
    {
        new("Sprint", "Movimento", "Corrida automática opcional", "A em movimento", "none"),
        new("QuickThrow", "Ações", "Arremesso rápido", "Ação nativa", "G"),
        new("SwitchShoulder", "Câmera", "Trocar o ombro da câmera", "Ação nativa", "X"),
        new("Dive", "Ações", "Mergulhar", "Ação nativa", "Ctrl"),
        new("VehicleAim", "Veículos", "Mirar do veículo", "Ação nativa", "Mouse2"),
        new("AircraftYawLeft", "Aeronaves", "Girar de lado à esquerda", "Contextual", "Q"),
        new("AircraftYawRight", "Aeronaves", "Girar de lado à direita", "Contextual", "E"),
        new("LookUp", "Câmera", "Olhar para cima em minijogos", "Analógico D ↑", "I"),
        new("LookDown", "Câmera", "Olhar para baixo em minijogos", "Analógico D ↓", "K"),
        new("LookLeft", "Câmera", "Olhar à esquerda em minijogos", "Analógico D ←", "J"),
        new("LookRight", "Câmera", "Olhar à direita em minijogos", "Analógico D →", "L")
    };

    /// <summary>
    /// Extra actions for LarpCity only. Their ids are already the INI names, so they have no entry
    /// in LarpNames.
    /// </summary>
    static readonly KeyAction[] LarpExtras =
    {
        new("confirm", "Menu", "Confirmar com tecla adicional", "A / ×", "none"),
        new("cancel", "Menu", "Voltar com tecla adicional", "B / ○", "none"),
        new("walk", "Movimento", "Andar devagar", "Analógico E parcial", "G"),
        new("horn", "Veículos", "Buzina", "LS / L3", "G"),
        new("radio_wheel", "Veículos", "Rádio do veículo", "Direcional ←", "Q"),
        new("left_stick_drag", "Câmera", "Arrastar analógico esquerdo", "Analógico E", "Mouse4"),
        new("right_stick_drag", "Câmera", "Arrastar analógico direito", "Analógico D", "R, Mouse5"),
        new("flight_throttle_up", "Aeronaves", "Aumentar potência", "RT / R2", "NUMADD"),
        new("flight_throttle_down", "Aeronaves", "Diminuir potência", "LT / L2", "NUMSUBTRACT"),
        new("flight_yaw_left", "Aeronaves", "Girar à esquerda", "X / □", "Q, NUM7"),
        new("flight_yaw_right", "Aeronaves", "Girar à direita", "B / ○", "E, NUM9"),
        new("flight_pitch_down", "Aeronaves", "Baixar o nariz", "Analógico E ↑", "W, NUM8"),
        new("flight_pitch_up", "Aeronaves", "Subir o nariz", "Analógico E ↓", "S, NUM5"),
        new("flight_roll_left", "Aeronaves", "Inclinar à esquerda", "Analógico E ←", "A, NUM4"),
        new("flight_roll_right", "Aeronaves", "Inclinar à direita", "Analógico E →", "D, NUM6"),
        new("flight_fire", "Aeronaves", "Disparar armamento", "RB / R1", "Space, NUM0"),
        new("flight_gear", "Aeronaves", "Alternar trem de pouso", "LS / L3", "G")
    };

    /// <summary>
    /// INI names LarpCity uses for shared ids. Build writes every id not listed here unchanged.
    /// </summary>
    static readonly Dictionary<string, string> LarpNames = new()
    {
        ["MoveUp"] = "move_up",
        ["MoveDown"] = "move_down",
        ["MoveLeft"] = "move_left",
        ["MoveRight"] = "move_right",
        ["LT"] = "aim_key",
        ["RT"] = "shoot_key",
        ["Headlights"] = "headlights",
        ["RightStickMouse"] = "right_stick_mouse",
        ["Handbrake"] = "handbrake"
    };

    /// <summary>
    /// Scheme labels and defaults apply only to Vodka. Every other engine gets the unmodified
    /// action list, whatever the scheme.
    /// </summary>
    public static IEnumerable<KeyAction> Actions(EngineChoice engine, string scheme)
    {
        if (engine != EngineChoice.Vodka)
        {
            return Actions(engine);
        }

        var chosen = SchemeOrDefault(scheme);
        var labels = SchemeActions[chosen];
        var defaults = SchemeDefaults[chosen];
        return Actions(engine).Select(action =>
        {
            // A scheme default, when there is one, replaces the action's own default. The label
            // rules below then decide which text fields change as well.
            var suggested = defaults.GetValueOrDefault(action.Id) ?? action.Default;
            if (labels.TryGetValue(action.Id, out var named))
            {
                return action with { Section = named.Section, Action = named.Action, Default = suggested };
            }

            return CommonActions.TryGetValue(action.Id, out var common) ? action with { Action = common, Default = suggested } : action with { Default = suggested };
        });
    }

    /// <summary>
    /// Runs only while ControllerScheme is empty, so later calls do nothing. It always sets the
    /// scheme and clears FpsControllerLayout.
    /// </summary>
    public static void Migrate(LauncherSettings settings)
    {
        if (!string.IsNullOrEmpty(settings.ControllerScheme))
        {
            return;
        }

        if (settings.FpsControllerLayout)
        {
            // Under the old FPS layout, the saved A and LS keys trade places, and Enter stays on
            // A. Example: A "Shift, Enter" with LS "Ctrl" becomes A "Ctrl, Enter" and LS "Shift".
            // If LS was "none", A becomes just "Enter". If A held only Enter, LS becomes "none".
            // The split uses the exact ", " separator that Normalize writes.
            if (settings.Bindings.TryGetValue(EngineChoice.Vodka.ToString(), out var saved))
            {
                var jump = saved.GetValueOrDefault("A") ?? "Shift, Enter";
                var swim = saved.GetValueOrDefault("LS") ?? "Ctrl";
                var kept = jump.Split(", ", StringSplitOptions.None)
                    .Where(key => !key.Equals("Enter", StringComparison.OrdinalIgnoreCase));
                saved["A"] = string.Join(", ", swim.Split(", ", StringSplitOptions.None)
                    .Where(key => key != "none").Append("Enter").Distinct(StringComparer.OrdinalIgnoreCase));
                saved["LS"] = string.Join(", ", kept.DefaultIfEmpty("none"));
            }
        }

        settings.ControllerScheme = settings.FpsControllerLayout ? "padrao" : "classico";
        settings.FpsControllerLayout = false;
    }

    /// <summary>
    /// Pairs of action ids that may share a key without being reported. Conflicts looks up each
    /// pair in both orders, and the set ignores case.
    /// </summary>
    static readonly HashSet<string> AllowedCombinations = new(StringComparer.OrdinalIgnoreCase)
    {
        "A|Handbrake", "X|Handbrake", "LT|VehicleAim", "DpadUp|LookUp", "DpadDown|LookDown", "DpadLeft|LookLeft", "DpadRight|LookRight", "DpadLeft|AircraftYawLeft", "DpadRight|AircraftYawRight", "RB|AircraftYawLeft", "DpadRight|AircraftYawRight",
        "X|SwitchShoulder", "B|Dive", "LS|Dive", "RS|Focus", "RT|VehicleAim", "LB|AircraftYawLeft",
    };

    /// <summary>
    /// Indexes every key, ignoring case, to the actions that use it. It skips "none" and blank
    /// entries. The result is one message for each pair of different actions that share a key and
    /// are not allowed to.
    /// </summary>
    public static IReadOnlyList<string> Conflicts(IEnumerable<(string Action, string Label, string Value)> rows)
    {
        var byKey = new Dictionary<string, List<(string Action, string Label)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (action, label, value) in rows)
        {
            foreach (var key in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!key.Equals("none", StringComparison.OrdinalIgnoreCase))
                {
                    (byKey.TryGetValue(key, out var bound) ? bound : byKey[key] = new()).Add((action, label));
                }
            }
        }

        var result = new List<string>();
        foreach (var (key, list) in byKey)
        {
            if (list.Count < 2)
            {
                continue;
            }

            // This builds the cross product of the list with itself and keeps only pairs whose
            // first id sorts strictly before the second. Each unordered pair is therefore reported
            // once. A pair where one action repeats the same key ("R, R") compares equal and is
            // dropped.
            foreach (var ((a, aLabel), (b, bLabel)) in list.SelectMany(first => list, (first, second) => (first, second))
                .Where(pair => string.CompareOrdinal(pair.first.Action, pair.second.Action) < 0)
                .Where(pair => !AllowedCombinations.Contains($"{pair.first.Action}|{pair.second.Action}") && !AllowedCombinations.Contains($"{pair.second.Action}|{pair.first.Action}")))
            {
                // Example: X and RB both on "Space" give "Space: " followed by the first action of
                // each label, joined by " e ". The same pair can show up again under another
                // shared key.
                result.Add($"{key}: {First(aLabel)} e {First(bLabel)}");
            }
        }

        return result;
    }

    /// <summary>
    /// Parses "name = value" lines. It returns the Vodka bindings it recognises and, when present,
    /// the aim sensitivity turned back into the percentage Build accepts.
    /// </summary>
    public static (Dictionary<string, string> Bindings, int? AimPercent) ReadVodkaIni(string text)
    {
        var bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int? aim = null;
        var actions = Actions(EngineChoice.Vodka).Select(action => action.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The split is on '\n' only. Trim then removes any trailing '\r', so CRLF text parses the
        // same way.
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            var offset = trimmed.IndexOf('=');
            // Skips section headers, comments, and lines with no '=' or an empty name. Unknown
            // names are ignored further down.
            if (offset <= 0 || trimmed.StartsWith('#') || trimmed.StartsWith(';'))
            {
                continue;
            }

            var name = trimmed[..offset].Trim();
            var value = trimmed[(offset + 1)..].Trim();
            if (name.Equals("AimSensitivity", StringComparison.OrdinalIgnoreCase) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var factor) && factor > 0)
            {
                // This reverses Build's factor. Example: 0.003 / 0.0015 × 100 = 200. The result is
                // clamped to 5–400, and factors of zero or below are ignored.
                aim = (int)Math.Clamp(Math.Round(factor / 0.0015 * 100), 5, 400);
            }
            else if (actions.Contains(name))
            {
                try
                {
                    // Matches the name without regard to case, then stores it under the id's
                    // catalogue spelling. A later line with the same name overwrites an earlier
                    // one.
                    bindings[actions.First(id => id.Equals(name, StringComparison.OrdinalIgnoreCase))] = Normalize(value, EngineChoice.Vodka);
                }
                catch (ArgumentException)
                {
                }
            }
        }

        return (bindings, aim);
    }

    static string First(string action) => action.Split(" · ")[0];

    /// <summary>
    /// Shared actions always come first, followed by the engine's extras. Any engine other than
    /// Vodka gets the LarpCity extras.
    /// </summary>
    public static IEnumerable<KeyAction> Actions(EngineChoice engine) =>
        Shared.Concat(engine == EngineChoice.Vodka ? VodkaExtras : LarpExtras);

    /// <summary>
    /// Returns the canonical "a, b" form or "none". Invalid input throws ArgumentException, which
    /// callers rely on.
    /// </summary>
    public static string Normalize(string raw, EngineChoice engine)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            return "none";
        }

        // Blank entries are removed before the count is checked. So "," yields zero parts and
        // throws, while whitespace alone already returned "none" above. The limit of eight counts
        // parts before duplicates are removed.
        var parts = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length is < 1 or > 8)
        {
            throw new ArgumentException("Use até oito teclas alternativas, separadas por vírgula.");
        }

        foreach (var key in parts)
        {
            var valid = Regex.IsMatch(key.ToUpperInvariant(), @"^(?:[A-Z0-9]|F(?:[1-9]|1[0-2])|MOUSE[1-5]|(?:L|R)?(?:SHIFT|CTRL|ALT)|ENTER|SPACE|TAB|ESC|BACKSPACE|CAPSLOCK|UP|DOWN|LEFT|RIGHT|HOME|END|INSERT|DELETE|PAGEUP|PAGEDOWN|NUM(?:[0-9]|ADD|SUBTRACT|MULTIPLY|DIVIDE|DECIMAL)|0X[0-9A-F]{2})$");
            // WheelUp and WheelDown are accepted only for Vodka. The pattern also allows the hex
            // form "0x2E" that VirtualKey produces for unnamed codes, but 0x00 and 0xFF are always
            // refused.
            var wheel = engine == EngineChoice.Vodka && (key.Equals("WheelUp", StringComparison.OrdinalIgnoreCase) || key.Equals("WheelDown", StringComparison.OrdinalIgnoreCase));
            if ((!valid && !wheel) || key.Equals("0x00", StringComparison.OrdinalIgnoreCase) || key.Equals("0xFF", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Tecla inválida: {key}. Use Capturar para reconhecer uma tecla.");
            }
        }

        // Drops repeats regardless of case and keeps the first spelling. Example: "space, Space,
        // R" becomes "space, R".
        return string.Join(", ", parts.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses 100 percent, the default sensitivity, and no scheme.
    /// </summary>
    public static string Build(EngineChoice engine, IReadOnlyDictionary<string, string> saved) =>
        Build(engine, saved, 100);

    /// <summary>
    /// Writes the whole INI text. A saved value that fails Normalize throws out of Build rather
    /// than being skipped.
    /// </summary>
    public static string Build(EngineChoice engine, IReadOnlyDictionary<string, string> saved, int mouseLookPercent, string? scheme = null, IReadOnlyDictionary<string, string>? turboControls = null)
    {
        // The percentage is clamped to 5–400 and scaled linearly. Example: 100 gives 0.0015, 200
        // gives 0.003, and 5 gives 0.000075. The "0.######" format keeps up to six decimals.
        var factor = 0.0015 * Math.Clamp(mouseLookPercent, 5, 400) / 100;
        var aim = factor.ToString("0.######", CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        if (engine == EngineChoice.Vodka)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Sensitivity"] = "0.135",
                ["NativeAim"] = "1",
                ["AimSensitivity"] = aim,
                ["MenuMouse"] = "1",
                ["KeyboardDriving"] = "1",
                ["NativeActions"] = "1",
                ["SprintMode"] = SchemeOrDefault(scheme) == "classico" ? "tap" : "click",
                ["InvertY"] = "0",
                ["VehicleAutoCenter"] = "auto",
                ["WheelWeaponSwitch"] = "1",
                ["Prompts"] = "auto"
            };
            if (turboControls is not null)
            {
                // Entries that TurboOptions.Validated returns replace a built-in option of the
                // same name, ignoring case, or are added after the others.
                foreach (var (name, value) in TurboOptions.Validated(turboControls, true))
                {
                    options[name] = value;
                }
            }

            sb.Append("[Bindings]\n");
            foreach (var (name, value) in options)
            {
                sb.Append($"{name} = {value}\n");
            }
        }
        else
        {
            // LarpCity output has no section header. It starts with fixed settings and puts
            // "interact = none" before the action lines.
            sb.Append("profile = custom\nsensitivity = 1.0\nkeyboard_driving = 1\ninteract = none\n");
        }

        // Each action is written from its saved value, or from its scheme-aware default if none is
        // saved. A null saved map means defaults only.
        foreach (var (action, value) in Actions(engine, scheme).ToDictionary(action => action.Id, action => Normalize(saved?.GetValueOrDefault(action.Id) ?? action.Default, engine)))
        {
            var name = engine == EngineChoice.LarpCity && LarpNames.TryGetValue(action, out var larp) ? larp : action;
            sb.AppendLine($"{name} = {value}");
        }

        return sb.ToString();
    }

    public static string VirtualKey(int key)
    {
        // Letter and digit codes map straight to their character. Example: 65 gives "A" and 48
        // gives "0".
        if (key is >= 65 and <= 90 or >= 48 and <= 57)
        {
            return ((char)key).ToString();
        }

        // Codes 112–123 give F1–F12. Example: 112 − 111 = 1, which gives "F1".
        if (key is >= 112 and <= 123)
        {
            return $"F{key - 111}";
        }

        // Left and right modifier codes collapse into the generic names Normalize accepts. Any
        // other code becomes two-digit uppercase hex. Example: 46 gives "0x2E", which Normalize
        // accepts, but 255 gives "0xFF", which Normalize rejects.
        return key switch
        {
            8 => "Backspace",
            9 => "Tab",
            13 => "Enter",
            16 or 160 or 161 => "Shift",
            17 or 162 or 163 => "Ctrl",
            18 or 164 or 165 => "Alt",
            20 => "CapsLock",
            27 => "Esc",
            32 => "Space",
            37 => "Left",
            38 => "Up",
            39 => "Right",
            40 => "Down",
            _ => $"0x{key:X2}"
        };
    }
}
