using System.Text.Json;
using System.Text.Json.Nodes;
using Ixvivik.Core.Localization;
using Ixvivik.Core.Relational;
using Ixvivik.Core.Schema;
using Ixvivik.Core.Types;

namespace Ixvivik.Core.Formulas;

/// <summary>Validation outcome; <see cref="TypeName"/> labels the inferred result type.</summary>
/// <param name="Ok">False when the text does not yet parse or type-check.</param>
/// <param name="Error">The check failure; null when OK.</param>
/// <param name="Stored">The canonical id-based text to persist (`{ "formula": ... }`).</param>
/// <param name="TypeKey">Result type registry key; null while invalid.</param>
/// <param name="ConfigJson">Result type configuration (formula, symbol, max…); null while invalid.</param>
public sealed record FormulaCheck(bool Ok, string? Error, string? Stored, string? TypeKey, string? ConfigJson)
{
    /// <summary>A hard error, reported before any type is known.</summary>
    public static FormulaCheck Fail(string error) => new(false, error, null, null, null);

    /// <summary>Human label of <see cref="TypeKey"/>; null when invalid.</summary>
    public string? TypeName =>
        TypeKey is null ? null : DataTypeRegistry.Create(TypeKey, ConfigJson).DisplayName;
}

/// <summary>
/// Binding for the formula expression language on a computed field. The stored text is
/// id-based; names are shown and accepted at the edges. The config is
/// `{ "formula": "…" }` and the result type is fixed by the formula.
/// </summary>
public static class Formula
{
    const string Key = "formula";

    /// <summary>The formula text of a computed field's config JSON; null when absent.</summary>
    public static string? Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(configJson);
            // Any shape other than an object with a string "formula" property yields null,
            // including a non-object root or a non-string value.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(Key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The per-type config blob for a formula: `{ "formula": stored, … }` plus the
    /// result type's own settings (currency symbol or text length).</summary>
    public static string Config(string stored, string typeKey, string? symbol = null)
    {
        var node = new JsonObject { [Key] = stored };
        // Currency results always carry a symbol, defaulting to "$" when the compiler inferred
        // none.
        if (typeKey == "currency")
        {
            node["symbol"] = symbol ?? "$";
        }
        if (typeKey == "text")
        {
            // Text results get a fixed max length of 255.
            node["max"] = 255;
        }
        return node.ToJsonString();
    }

    /// <summary>Copy of a computed field's stored config with its formula text replaced — what
    /// cross-reference maintenance writes back when a referenced field is renamed or deleted.
    /// A config that has no formula yet (blank, malformed) is started with just the formula.</summary>
    public static string WithFormula(string? configJson, string stored)
    {
        JsonObject? node = null;
        if (!string.IsNullOrWhiteSpace(configJson))
        {
            // A config that is not a JSON object, or fails to parse, is replaced by a fresh object
            // holding only the formula.
            try { node = JsonNode.Parse(configJson) as JsonObject; } catch (JsonException) { }
        }
        node ??= new JsonObject();
        // Other settings already in the config, such as symbol or max, are kept; only the formula
        // key is overwritten.
        node[Key] = stored;
        return node.ToJsonString();
    }

    /// <summary>Parse, resolve and type-check <paramref name="text"/> against a collection's
    /// fields, optionally against a <paramref name="target"/> result type.
    /// Returns the canonical id-based text on success, an error message otherwise.</summary>
    public static FormulaCheck Check(string text, Collection collection, SchemaModel schema, string? selfId = null, DataType? target = null)
    {
        try
        {
            // Names are rewritten to "#id" markers before compiling, so the compiler and the
            // stored text both see the same id-based tree; a null text parses as the empty string.
            var bound = WithIds(FormulaParser.Parse(text ?? ""), collection, schema);
            var c = FormulaCompiler.Compile(bound, collection, schema, target, selfId, "r");
            // Printed from the bound tree, not the input, so renaming a field later never changes
            // what the formula refers to.
            var stored = FormulaPrinter.Stored(bound);
            return new FormulaCheck(true, null, stored, c.TypeKey, Config(stored, c.TypeKey, c.Symbol));
        }
        catch (FormulaException ex)
        {
            // Only FormulaException is turned into a failed check; any other exception propagates
            // to the caller.
            return FormulaCheck.Fail(ex.Message);
        }
    }

    /// <summary>Name form of a stored formula, for the editor (marker shortened to the bare
    /// key); falls back to the stored text verbatim when it doesn't resolve.</summary>
    public static string Display(string stored, Collection collection, SchemaModel schema)
    {
        try
        {
            return FormulaPrinter.Display(Map(FormulaParser.Parse(stored), collection, schema, false), f => f.Key, null);
        }
        catch (FormulaException)
        {
            // Any parse or resolve failure shows the stored id text unchanged rather than throwing
            // into the editor.
            return stored;
        }
    }

    /// <summary>Field ids referenced by a stored formula (for dependency tracking); empty when unparseable.</summary>
    public static IReadOnlyCollection<string> FieldIds(string stored)
    {
        var ids = new HashSet<string>();
        try
        {
            Walk(FormulaParser.Parse(stored), node =>
            {
                if (node is FieldNode f && f.IsId)
                {
                    // Id markers carry a leading '#', which is dropped here so the set holds bare
                    // ids; duplicates collapse in the set.
                    ids.Add(f.Key[1..]);
                }
                // A lookup counts only its link field as a dependency here; the field read on the
                // target collection belongs to another collection.
                if (node is LookupNode l && l.Link is not null && l.Link.IsId)
                {
                    ids.Add(l.Link.Key[1..]);
                }
            });
        }
        catch (FormulaException) { }
        return ids;
    }

    /// <summary>Stored formula with every field id mapped through <paramref name="id"/>.</summary>
    public static string Rewrite(string stored, Func<string, string> id) =>
        FormulaPrinter.Stored(Replace(FormulaParser.Parse(stored),
            f => f.IsId ? new FieldNode("#" + id(f.Key[1..])) : f));

    public static void Walk(FormulaNode node, Action<FormulaNode> visit)
    {
        // Pre-order: a node is visited before its children; leaf and lookup nodes have no children
        // to descend into.
        visit(node);
        switch (node)
        {
            case UnaryNode u: Walk(u.Operand, visit); break;
            case BinaryNode b: Walk(b.Left, visit); Walk(b.Right, visit); break;
            case CallNode c:
                foreach (var a in c.Args) Walk(a, visit);
                break;
            case RangeNode r: Walk(r.From, visit); Walk(r.To, visit); break;
        }
    }

    /// <summary>
    /// Unlike Walk, RangeNode is not descended here, so field references inside a range are
    /// returned unchanged.
    /// </summary>
    public static FormulaNode Replace(FormulaNode node, Func<FieldNode, FieldNode> field) => node switch
    {
        FieldNode f => field(f),
        LookupNode l => new LookupNode(field(l.Link), field(l.Field)),
        UnaryNode u => u with { Operand = Replace(u.Operand, field) },
        BinaryNode b => b with { Left = Replace(b.Left, field), Right = Replace(b.Right, field) },
        CallNode c => c with { Args = c.Args.Select(a => Replace(a, field)).ToList() },
        _ => node,
    };

    /// <summary>Bound from names to stable ids for storage; markers (#key) and unknown names stay as stored.</summary>
    static FormulaNode WithIds(FormulaNode node, Collection collection, SchemaModel schema) =>
        Map(node, collection, schema, true);

    static FormulaNode Map(FormulaNode node, Collection collection, SchemaModel schema, bool toIds) => node switch
    {
        FieldNode f => MapField(f, collection, toIds),
        LookupNode l => MapLookup(l, collection, schema, toIds),
        UnaryNode u => u with { Operand = Map(u.Operand, collection, schema, toIds) },
        BinaryNode b => b with { Left = Map(b.Left, collection, schema, toIds), Right = Map(b.Right, collection, schema, toIds) },
        CallNode c => c with { Args = c.Args.Select(a => Map(a, collection, schema, toIds)).ToList() },
        _ => node,
    };

    static FieldNode MapField(FieldNode node, Collection collection, bool toIds)
    {
        var field = FormulaCompiler.FindField(collection, node);
        if (field is null)
        {
            // Storing keeps an unknown reference as written so the check can report it; displaying
            // shows a deleted id under a localized placeholder, while an unknown name stays as
            // typed.
            return toIds ? node : new FieldNode(node.IsId ? Loc.T("campo borrado") : node.Key);
        }
        return new FieldNode(toIds ? "#" + field.Id : field.Name);
    }

    static LookupNode MapLookup(LookupNode node, Collection collection, SchemaModel schema, bool toIds)
    {
        var link = MapField(node.Link, collection, toIds);
        var linkField = FormulaCompiler.FindField(collection, node.Link);
        Collection? target = null;
        var linkType = linkField?.Link;
        if (linkType is not null)
        {
            // The target collection is resolved only when the link field exists and the schema
            // knows its target; otherwise the looked-up field cannot be mapped.
            schema?.Collections.TryGetValue(linkType.TargetCollectionId, out target);
        }
        // Without a target, the inner field keeps its key when storing, and an id is shown as the
        // deleted-field placeholder when displaying.
        var field = target is not null
            ? MapField(node.Field, target, toIds)
            : node.Field with { Key = node.Field.IsId && !toIds ? Loc.T("campo borrado") : node.Field.Key };
        return new LookupNode(link, field);
    }
}
