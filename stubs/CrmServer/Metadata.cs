// Stand-in for a Dynamics CRM 2015 server's metadata: reads the entity descriptions and seed
// records of metadata.xml and builds the SDK's EntityMetadata/AttributeMetadata from them.
// XML attributes on <entity>, <attribute>, <onetomany> and <manytomany> are SDK property names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;

namespace CrmServer;

public class Metadata
{
    readonly Dictionary<string, XElement> entities = new();
    readonly List<XElement> relationships;
    public readonly Dictionary<string, EntityMetadata> Full = new();
    public readonly List<XElement> Seeds;

    public Metadata(string file)
    {
        var root = XDocument.Load(file).Root;
        foreach (var e in root.Elements("entity")) entities[(string)e.Attribute("LogicalName")] = e;
        relationships = root.Elements().Where(e => e.Name == "onetomany" || e.Name == "manytomany").ToList();
        Seeds = root.Elements("record").ToList();
        foreach (var name in entities.Keys) Full[name] = Build(name, EntityFilters.All);
    }

    public IEnumerable<string> Names => entities.Keys;

    /// <summary>A new EntityMetadata; attributes and relationships only when the filters ask for them.</summary>
    public EntityMetadata Build(string name, EntityFilters filters)
    {
        var x = entities[name];
        // Each MetadataId is an MD5 hash of a kind prefix and the name, so the same metadata.xml
        // gives the same ids on every run. The display name is the logical name and the
        // description is empty.
        var e = Defaults(new EntityMetadata(), "entity:" + name, name);
        Fill(Apply(e, x));
        // The Privileges filter is ignored, so Privileges stays unset here, whereas CRM fills it
        // when EntityFilters.Privileges is asked for.
        if ((filters & EntityFilters.Attributes) != 0)
            Set(e, "Attributes", x.Elements("attribute").Select(a => Attribute(e, a)).ToArray());
        if ((filters & EntityFilters.Relationships) != 0)
        {
            Func<string, string, OneToManyRelationshipMetadata[]> oneToMany = (side, entity) => relationships
                .Where(r => r.Name == "onetomany" && (string)r.Attribute(side) == entity).Select(r => Fill(Apply(new OneToManyRelationshipMetadata(), r))).ToArray();
            Set(e, "OneToManyRelationships", oneToMany("ReferencedEntity", name));
            Set(e, "ManyToOneRelationships", oneToMany("ReferencingEntity", name));
            Set(e, "ManyToManyRelationships", relationships.Where(r => r.Name == "manytomany"
                    && ((string)r.Attribute("Entity1LogicalName") == name || (string)r.Attribute("Entity2LogicalName") == name))
                .Select(r => Fill(Apply(new ManyToManyRelationshipMetadata(), r))).ToArray());
        }
        return e;
    }

    static T Defaults<T>(T m, string id, string name) where T : MetadataBase
    {
        Set(m, "MetadataId", IdOf(id));
        foreach (var p in new[] { "SchemaName", "DisplayName", "Description" })
            Set(m, p, p == "SchemaName" ? (object)name : Label(p == "DisplayName" ? name : ""));
        return m;
    }

    static AttributeMetadata Attribute(EntityMetadata e, XElement x)
    {
        string name = (string)x.Attribute("LogicalName"), type = (string)x.Attribute("AttributeType");
        var options = x.Elements("option").ToList();
        var cls = type == "Customer" || type == "Owner" ? "Lookup" : type;
        var t = typeof(AttributeMetadata).Assembly.GetType("Microsoft.Xrm.Sdk.Metadata." + cls + "AttributeMetadata", false, true)
            ?? throw new InvalidOperationException("metadata.xml: attribute type " + type + " is not supported");
        var a = Defaults((AttributeMetadata)Activator.CreateInstance(t), e.LogicalName + "." + name, name);
        Func<XElement, Label> label = o => Label((string)o.Attribute("Label"));
        if (a is BooleanAttributeMetadata b)
        {
            Func<int, string, OptionMetadata> option = (v, d) => new OptionMetadata(Label(options.Where(o => (int)o.Attribute("Value") == v).Select(o => (string)o.Attribute("Label")).FirstOrDefault() ?? d), v);
            b.OptionSet = Fill(new BooleanOptionSetMetadata(Fill(option(1, "Yes")), Fill(option(0, "No"))) { Name = e.LogicalName + "_" + name });
        }
        if (a is EnumAttributeMetadata en)
            en.OptionSet = Fill(new OptionSetMetadata(new OptionMetadataCollection(options.Select(o => Fill(
                type == "State" ? new StateOptionMetadata { Value = (int)o.Attribute("Value"), Label = label(o), InvariantName = (string)o.Attribute("Label"), DefaultStatus = (int?)o.Attribute("DefaultStatus") }
                : type == "Status" ? new StatusOptionMetadata((int)o.Attribute("Value"), (int?)o.Attribute("State")) { Label = label(o) }
                : new OptionMetadata(label(o), (int)o.Attribute("Value")))).ToList())) { Name = e.LogicalName + "_" + name });
        Set(a, "EntityLogicalName", e.LogicalName);
        Set(a, "IsPrimaryId", name == e.PrimaryIdAttribute);
        Set(a, "IsPrimaryName", name == e.PrimaryNameAttribute);
        // Every attribute is valid for create, update, read and advanced find, is customizable and
        // is not required, unless metadata.xml overrides these through the Apply call below. In
        // CRM these flags differ from attribute to attribute.
        foreach (var p in new[] { "IsValidForCreate", "IsValidForUpdate", "IsValidForRead" }) Set(a, p, true);
        Set(a, "IsValidForAdvancedFind", new BooleanManagedProperty(true));
        Set(a, "IsCustomizable", new BooleanManagedProperty(true));
        Set(a, "RequiredLevel", new AttributeRequiredLevelManagedProperty(AttributeRequiredLevel.None));
        return Fill(Apply(a, x));
    }

    public static Label Label(string text)
    {
        // Each label carries a single localized label in LCID 1033, unlike CRM, which holds one
        // per provisioned language.
        var label = Fill(new LocalizedLabel(text, 1033));
        return new Label(label, new[] { label });
    }

    /// <summary>Sets the properties named by the element's XML attributes (public or internal setters).</summary>
    static T Apply<T>(T target, XElement x)
    {
        foreach (var xa in x.Attributes())
        {
            var p = target.GetType().GetProperty(xa.Name.LocalName)
                ?? throw new InvalidOperationException("metadata.xml: " + target.GetType().Name + " has no property " + xa.Name.LocalName);
            var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            string s = xa.Value;
            object v = t == typeof(string) ? s
                : t == typeof(string[]) ? s.Split(',').Select(i => i.Trim()).ToArray()
                : t.IsEnum ? Enum.Parse(t, s)
                : t == typeof(Label) ? Label(s)
                : t == typeof(BooleanManagedProperty) ? new BooleanManagedProperty(bool.Parse(s))
                : t == typeof(AttributeRequiredLevelManagedProperty) ? new AttributeRequiredLevelManagedProperty((AttributeRequiredLevel)Enum.Parse(typeof(AttributeRequiredLevel), s))
                : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
            Set(target, p.Name, v);
        }
        return target;
    }

    /// <summary>Every flag left null is set to false, every label left null to an empty label.</summary>
    static T Fill<T>(T target)
    {
        foreach (var p in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var set = p.GetSetMethod(true);
            if (set == null || p.GetIndexParameters().Length > 0 || p.GetValue(target, null) != null) continue;
            if (p.PropertyType == typeof(bool?)) set.Invoke(target, new object[] { false });
            else if (p.PropertyType == typeof(BooleanManagedProperty)) set.Invoke(target, new object[] { new BooleanManagedProperty(false) });
            else if (p.PropertyType == typeof(Label)) set.Invoke(target, new object[] { new Label() });
        }
        return target;
    }

    public static void Set(object target, string property, object value) => target.GetType().GetProperty(property).GetSetMethod(true).Invoke(target, new[] { value });

    public static Guid IdOf(string text)
    {
        using (var md5 = MD5.Create()) return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>A seed record's text value as the SDK type of the attribute (lookups as entity:guid).</summary>
    public static object Parse(AttributeMetadata a, XElement x)
    {
        string s = x.HasElements ? x.Elements().First().ToString(SaveOptions.DisableFormatting) : x.Value;
        var inv = CultureInfo.InvariantCulture;
        switch (a.AttributeType.Value)
        {
            case AttributeTypeCode.Integer: return int.Parse(s, inv);
            case AttributeTypeCode.BigInt: return long.Parse(s, inv);
            case AttributeTypeCode.Decimal: return decimal.Parse(s, inv);
            case AttributeTypeCode.Double: return double.Parse(s, inv);
            case AttributeTypeCode.Money: return new Money(decimal.Parse(s, inv));
            case AttributeTypeCode.Boolean: return s == "1" || s == "true";
            case AttributeTypeCode.DateTime: return DateTime.Parse(s, inv, DateTimeStyles.AdjustToUniversal);
            case AttributeTypeCode.Picklist: case AttributeTypeCode.State: case AttributeTypeCode.Status: return new OptionSetValue(int.Parse(s, inv));
            case AttributeTypeCode.Uniqueidentifier: return new Guid(s);
            case AttributeTypeCode.Lookup: case AttributeTypeCode.Customer: case AttributeTypeCode.Owner: return new EntityReference(s.Split(':')[0], new Guid(s.Split(':')[1]));
            default: return s;
        }
    }
}
