/*
 * Supplies System.Text.Json type metadata for the wire messages QueueHostHello,
 * RebootConfirmation, RebootPreparation and RebootStatus, plus the constructor-parameter table for
 * QueueContext. Each Create_ method first asks TryGetTypeInfoForRuntimeCustomConverter and, if
 * that yields nothing, builds a JsonObjectInfoValues from four pieces: a constructor lambda, a
 * property table (the PropInit method), a constructor-parameter table (the CtorParamInit method)
 * and a direct write handler. Every message here is read through its parameterized constructor,
 * because ObjectCreator is null and every property setter throws. Three lists must stay in step
 * for each type: the parameter Positions, the args indices the lambda casts, and the type list
 * passed to GetConstructor.
 */
#nullable disable annotations

using Pelsavel.Core;

namespace Pelsavel.Core;

internal partial class WireJsonContext
{
    /// <summary>
    /// Five constructor parameters for QueueContext, in positional order. Position is the index
    /// into the args array that a constructor lambda reads, so reordering these entries without
    /// changing the matching cast order would feed values into the wrong parameters. The first four
    /// are strings with no default. IsJoin is the only one with HasDefaultValue = true and a
    /// default of false, so a payload that leaves it out still builds with IsJoin false.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] QueueContextCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Name is the text matched against incoming JSON property names when filling this
            // slot. Renaming the constructor parameter without updating this entry stops the value
            // from binding.
            Name = "RequestId",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "HostPublicKey",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "TechnicianPublicKey",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "TechnicianUsername",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "IsJoin",
            ParameterType = typeof(bool),
            Position = 4,
            HasDefaultValue = true,
            DefaultValue = false,
            IsNullable = false,
        },
    };

    /// <summary>
    /// Builds the metadata the serializer uses to read and write QueueHostHello. The options passed
    /// in are captured by the property initializer lambda, so the property table is built against
    /// the same options as the type info.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.QueueHostHello> Create_QueueHostHello(global::System.Text.Json.JsonSerializerOptions options)
    {
        // If a converter for QueueHostHello is registered in the options at runtime, that
        // converter's type info is used and none of the object metadata below is built.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelsavel.Core.QueueHostHello>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.QueueHostHello> jsonTypeInfo))
        {
            // objectInfo bundles how to construct, describe and write the object. CreateObjectInfo
            // consumes it below.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.QueueHostHello> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.QueueHostHello>
            {
                // With no parameterless creator, reading a QueueHostHello has to go through the
                // six-argument constructor lambda, which casts args[0] to args[5] in the Position
                // order of QueueHostHelloCtorParamInit. Because the first three and the fifth are
                // all strings, swapping two of those positions would not throw; for example,
                // Hostname and Platform would silently trade values. The attribute-provider
                // factory looks the constructor up by that exact type list, so a signature change
                // makes GetConstructor return null.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Pelsavel.Core.QueueHostHello((string)args[0], (string)args[1], (string)args[2], (string[])args[3], (string)args[4], (global::Pelsavel.Core.ManagedIdentity)args[5]),
                PropertyMetadataInitializer = _ => QueueHostHelloPropInit(options),
                ConstructorParameterMetadataInitializer = QueueHostHelloCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(string), typeof(string), typeof(string[]), typeof(string), typeof(global::Pelsavel.Core.ManagedIdentity)], modifiers: null),
                SerializeHandler = QueueHostHelloSerializeHandler,
            };

            // This turns the collected delegates and tables into the JsonTypeInfo. The property
            // and constructor tables are supplied as initializer delegates here rather than built
            // on the spot.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelsavel.Core.QueueHostHello>(options, objectInfo);
            // A null NumberHandling leaves number handling to whatever the options specify.
            jsonTypeInfo.NumberHandling = null;
        }

        // This is set on both branches, including the custom-converter one, so every returned info
        // records this context as its resolver.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the six QueueHostHello properties. Slot indices 0 to 5 follow the same order the
    /// write handler uses: Hostname, Platform, ClientVersion, LocalAddresses, PublicKey, Managed.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] QueueHostHelloPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // The array length must equal the number of slots filled below. A seventh property would
        // need both a larger array and a new slot.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

        // Every QueueHostHello property entry follows this shape. The getter reads the property
        // from the boxed object. The setter throws InvalidOperationException, so values can only
        // reach the object through the constructor and never through assignment after creation.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.QueueHostHello),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.QueueHostHello)obj).Hostname,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Hostname",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetProperty("Hostname", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // CreatePropertyInfo binds the description to the options. The nullability flags are then
        // set on the returned JsonPropertyInfo rather than in info0.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Both flags false mark Hostname as non-nullable for reading and writing. How strictly a
        // null is then treated depends on the serializer options.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Same shape as Hostname, for Platform.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.QueueHostHello),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.QueueHostHello)obj).Platform,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Platform",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetProperty("Platform", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Platform gets the same non-nullable flags as Hostname.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        // Same shape again, for ClientVersion.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.QueueHostHello),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.QueueHostHello)obj).ClientVersion,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ClientVersion",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetProperty("ClientVersion", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // LocalAddresses is the only array-typed property of this message. Its type argument
        // string[] must match the (string[])args[3] cast in the constructor lambda.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string[]>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.QueueHostHello),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.QueueHostHello)obj).LocalAddresses,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "LocalAddresses",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetProperty("LocalAddresses", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string[]), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // The array itself is marked non-nullable. These flags say nothing about the nullability
        // of individual elements.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string[]>(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // PublicKey takes slot 4 and constructor position 4.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.QueueHostHello),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.QueueHostHello)obj).PublicKey,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PublicKey",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetProperty("PublicKey", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
        properties[4].IsGetNullable = false;
        properties[4].IsSetNullable = false;

        // Managed is the only QueueHostHello property of a message type rather than a string or
        // string array.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelsavel.Core.ManagedIdentity>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.QueueHostHello),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.QueueHostHello)obj).Managed,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Managed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.QueueHostHello).GetProperty("Managed", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::Pelsavel.Core.ManagedIdentity), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // Unlike the other five slots, Managed is not flagged non-nullable. This matches its
        // constructor parameter, which is nullable with a null default, so a hello may carry no
        // Managed value.
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelsavel.Core.ManagedIdentity>(options, info5);

        // The returned array is what the PropertyMetadataInitializer delegate hands back to the
        // serializer.
        return properties;
    }

    /// <summary>
    /// Writes a QueueHostHello directly with the Utf8JsonWriter, following the fixed property order
    /// of QueueHostHelloPropInit. Property names come from the PropName_ fields rather than from
    /// literals.
    /// </summary>
    void QueueHostHelloSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelsavel.Core.QueueHostHello value)
    {
        // A null message is written as a JSON null instead of an empty object, and nothing else is
        // emitted.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Each WriteStartObject must be paired with the WriteEndObject at the end. Returning early
        // between them would leave the writer inside an unclosed object.
        writer.WriteStartObject();

        // The name-and-string overloads of WriteString write a JSON null when the string value is
        // null.
        writer.WriteString(PropName_hostname, value.Hostname);
        writer.WriteString(PropName_platform, value.Platform);
        writer.WriteString(PropName_clientVersion, value.ClientVersion);
        // Writing the name separately leaves the writer waiting for exactly one value, which the
        // array handler on the next line must supply.
        writer.WritePropertyName(PropName_localAddresses);
        StringArraySerializeHandler(writer, value.LocalAddresses);
        writer.WriteString(PropName_publicKey, value.PublicKey);
        // Same two-step pattern as LocalAddresses: name first, then the nested handler writes the
        // Managed value.
        writer.WritePropertyName(PropName_managed);
        ManagedIdentitySerializeHandler(writer, value.Managed);

        writer.WriteEndObject();
    }

    /// <summary>
    /// Constructor parameters for QueueHostHello, with Positions 0 to 5 matching the args indices
    /// in the constructor lambda of Create_QueueHostHello.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] QueueHostHelloCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // The first five parameters have no default and are marked non-nullable. Only the
            // last, Managed, has HasDefaultValue true, a null default and IsNullable true, so it
            // is the one parameter meant to be optional.
            Name = "Hostname",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "Platform",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "ClientVersion",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "LocalAddresses",
            ParameterType = typeof(string[]),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = default(string[]),
            IsNullable = false,
        },
        new()
        {
            Name = "PublicKey",
            ParameterType = typeof(string),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
        new()
        {
            Name = "Managed",
            ParameterType = typeof(global::Pelsavel.Core.ManagedIdentity),
            Position = 5,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true,
        },
    };

    /// <summary>
    /// Builds the type info for RebootConfirmation, a message with one PairTicket string. It
    /// follows the same custom-converter check and constructor-only pattern as
    /// Create_QueueHostHello.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.RebootConfirmation> Create_RebootConfirmation(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime converter registered for RebootConfirmation takes precedence over the metadata
        // built here.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelsavel.Core.RebootConfirmation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.RebootConfirmation> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.RebootConfirmation> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.RebootConfirmation>
            {
                // Reading goes only through the one-string constructor. args[0] is the PairTicket
                // value, at Position 0 in RebootConfirmationCtorParamInit.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Pelsavel.Core.RebootConfirmation((string)args[0]),
                PropertyMetadataInitializer = _ => RebootConfirmationPropInit(options),
                ConstructorParameterMetadataInitializer = RebootConfirmationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Pelsavel.Core.RebootConfirmation).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string)], modifiers: null),
                SerializeHandler = RebootConfirmationSerializeHandler,
            };

            // CreateObjectInfo combines the constructor, property and write-handler pieces for
            // RebootConfirmation.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelsavel.Core.RebootConfirmation>(options, objectInfo);
            // Number handling is left to the options. RebootConfirmation has no numeric members in
            // any case.
            jsonTypeInfo.NumberHandling = null;
        }

        // As in Create_QueueHostHello, the resolver is recorded on both branches.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Single-entry property table for RebootConfirmation.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RebootConfirmationPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // One slot, for PairTicket.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        // PairTicket is readable, but its setter throws, so it is only set through the
        // constructor.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.RebootConfirmation),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.RebootConfirmation)obj).PairTicket,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PairTicket",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.RebootConfirmation).GetProperty("PairTicket", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // PairTicket is bound to the options, then flagged non-nullable on the next two lines.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
        // Marking both directions non-nullable matches IsNullable = false on the PairTicket
        // constructor parameter.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // The returned table feeds PropertyMetadataInitializer in Create_RebootConfirmation.
        return properties;
    }

    /// <summary>
    /// Writes RebootConfirmation as an object with a single PairTicket member, or as a JSON null
    /// when the message itself is null.
    /// </summary>
    void RebootConfirmationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelsavel.Core.RebootConfirmation value)
    {
        // The null check comes first, so no object brackets are opened for a null message.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();

        // A null PairTicket string is written as a JSON null value under the PairTicket name.
        writer.WriteString(PropName_pairTicket, value.PairTicket);

        writer.WriteEndObject();
    }

    /// <summary>
    /// RebootConfirmation has one constructor parameter, PairTicket, at Position 0.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RebootConfirmationCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // PairTicket has no default value and is marked non-nullable.
            Name = "PairTicket",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default(string),
            IsNullable = false,
        },
    };

    /// <summary>
    /// Builds the type info for RebootPreparation, whose single member is a ManagedIdentity.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.RebootPreparation> Create_RebootPreparation(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime converter registered for RebootPreparation replaces the metadata below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelsavel.Core.RebootPreparation>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.RebootPreparation> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.RebootPreparation> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.RebootPreparation>
            {
                // The constructor lambda casts args[0] to ManagedIdentity, matching Position 0 of
                // the Managed parameter in RebootPreparationCtorParamInit.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Pelsavel.Core.RebootPreparation((global::Pelsavel.Core.ManagedIdentity)args[0]),
                PropertyMetadataInitializer = _ => RebootPreparationPropInit(options),
                ConstructorParameterMetadataInitializer = RebootPreparationCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Pelsavel.Core.RebootPreparation).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(global::Pelsavel.Core.ManagedIdentity)], modifiers: null),
                SerializeHandler = RebootPreparationSerializeHandler,
            };

            // Same CreateObjectInfo step as for the other messages.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelsavel.Core.RebootPreparation>(options, objectInfo);
            // Number handling falls back to the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // The resolver is recorded whichever branch produced the info.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Single-entry property table for RebootPreparation.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] RebootPreparationPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];

        // The Managed property has the same shape as on QueueHostHello: a getter, and a setter
        // that throws.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Pelsavel.Core.ManagedIdentity>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::Pelsavel.Core.RebootPreparation),
            Converter = null,
            Getter = static obj => ((global::Pelsavel.Core.RebootPreparation)obj).Managed,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Managed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::Pelsavel.Core.RebootPreparation).GetProperty("Managed", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly, binder: null, returnType: typeof(global::Pelsavel.Core.ManagedIdentity), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        // The nullability here differs from QueueHostHello: Managed is flagged non-nullable for
        // both get and set, matching its constructor parameter below.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Pelsavel.Core.ManagedIdentity>(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // The returned table feeds PropertyMetadataInitializer in Create_RebootPreparation.
        return properties;
    }

    /// <summary>
    /// Writes RebootPreparation as an object with one Managed member, or as a JSON null when the
    /// message is null.
    /// </summary>
    void RebootPreparationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Pelsavel.Core.RebootPreparation value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The property name is written on its own, so ManagedIdentitySerializeHandler must write
        // exactly one value to complete the member.
        writer.WritePropertyName(PropName_managed);
        ManagedIdentitySerializeHandler(writer, value.Managed);
        // This closes the object opened by WriteStartObject on its only non-null path.
        writer.WriteEndObject();
    }

    /// <summary>
    /// RebootPreparation has one constructor parameter.
    /// </summary>
    static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] RebootPreparationCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Here Managed has no default and IsNullable false. This is the opposite of the
            // QueueHostHello Managed parameter, so the same identity type is required in one
            // message and optional in the other.
            Name = "Managed",
            ParameterType = typeof(global::Pelsavel.Core.ManagedIdentity),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = default(global::Pelsavel.Core.ManagedIdentity),
            IsNullable = false,
        },
    };

    /// <summary>
    /// Builds the type info for RebootStatus from a string and a DateTimeOffset, using the same
    /// converter check and constructor-only pattern as the other messages.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.RebootStatus> Create_RebootStatus(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime converter for RebootStatus takes precedence over the metadata built here.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::Pelsavel.Core.RebootStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Pelsavel.Core.RebootStatus> jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.RebootStatus> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Pelsavel.Core.RebootStatus>
            {
                // args[1] is unboxed as DateTimeOffset, a value type. Its parameter entry must
                // therefore say DateTimeOffset, and the GetConstructor type list must list string
                // followed by DateTimeOffset in that order.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::Pelsavel.Core.RebootStatus((string)args[0], (global::System.DateTimeOffset)args[1]),
                PropertyMetadataInitializer = _ => RebootStatusPropInit(options),
                ConstructorParameterMetadataInitializer = RebootStatusCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::Pelsavel.Core.RebootStatus).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, [typeof(string), typeof(global::System.DateTimeOffset)], modifiers: null),
                SerializeHandler = RebootStatusSerializeHandler,
            };

            // This combines the RebootStatus constructor, property table, parameter table and
            // write handler into one JsonTypeInfo.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Pelsavel.Core.RebootStatus>(options, objectInfo);
            // As for the other messages, number handling is taken from the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // The resolver is recorded on both branches before the info is returned.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
