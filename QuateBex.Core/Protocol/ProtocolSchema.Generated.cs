/*
 * Maps the QuateBex protocol messages to and from JSON through a System.Text.Json serializer
 * context, with CS1591 missing-XML-doc warnings turned off for the whole file. The
 * JsonSerializable attributes list every root type the context can resolve, and the options drop
 * null-valued properties and write compact JSON. TurnRequest gets a hand-ordered write path that
 * emits its 35 constructor-ordered fields straight to a Utf8JsonWriter. TurnResponse gets full
 * read and write metadata: property descriptors, positional constructor parameters, a creator and
 * its own write handler. Nested types are written by sibling handlers and cached type infos that
 * this context shares across its partial declarations.
 */
#pragma warning disable CS1591

namespace QuateBex.Core.Protocol;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

[JsonSerializable(typeof(TurnRequest))]
[JsonSerializable(typeof(TurnResponse))]
[JsonSerializable(typeof(PointKeywordRequest))]
[JsonSerializable(typeof(PointKeywordResponse))]
[JsonSerializable(typeof(ScreenObservationRequest))]
[JsonSerializable(typeof(ScreenObservationResponse))]
[JsonSerializable(typeof(IntermediateSayRequest))]
[JsonSerializable(typeof(IntermediateSayResponse))]
[JsonSerializable(typeof(TtsRequest))]
[JsonSerializable(typeof(TranscribeTokenResponse))]
[JsonSerializable(typeof(VisualFallbackResult))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
public sealed partial class QuateBexJsonContext : JsonSerializerContext
{
    /// <summary>
    /// Describes the 35 TurnRequest values that deserialization passes to the type's creator, in
    /// positions 0 through 34. The serialize handler below writes the fields in this same order, so
    /// a field added here should also be added there at the matching place. Every entry has
    /// HasDefaultValue false, so a value missing from the JSON is not replaced by a declared
    /// default here.
    /// </summary>
    private static JsonParameterInfoValues[] TurnRequestCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // Each Name must match a TurnRequest member exactly, and Position must equal the
            // creator's argument index; a mismatch binds a JSON value to the wrong slot or fails
            // the cast.
            Name = "TraceId",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "Platform",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ScreenshotBase64",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "MediaType",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "DisplayWidthInPixels",
            ParameterType = typeof(int),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "DisplayHeightInPixels",
            ParameterType = typeof(int),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "UserMessage",
            ParameterType = typeof(string),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "InputSource",
            ParameterType = typeof(string),
            Position = 7,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "PointingMode",
            ParameterType = typeof(string),
            Position = 8,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ResponsePresentation",
            ParameterType = typeof(string),
            Position = 9,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "CompletionSignal",
            ParameterType = typeof(string),
            Position = 10,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "SupportsResearchHandoff",
            ParameterType = typeof(bool),
            Position = 11,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "SupportsDeferredFallback",
            ParameterType = typeof(bool),
            Position = 12,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ForceWebGrounding",
            ParameterType = typeof(bool?),
            Position = 13,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "RecentContext",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::QuateBex.Core.Protocol.RecentContextTurn>),
            Position = 14,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "MemoryHypothesis",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>),
            Position = 15,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "LocalEvidence",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, object>),
            Position = 16,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "PointCandidates",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::QuateBex.Core.Protocol.PointCandidate>),
            Position = 17,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "AnnotatedScreenshotBase64",
            ParameterType = typeof(string),
            Position = 18,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "AnnotatedMediaType",
            ParameterType = typeof(string),
            Position = 19,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "AlreadyActiveControlLabels",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
            Position = 20,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "SelectedSkillIds",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
            Position = 21,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "PreviousObserve",
            ParameterType = typeof(string),
            Position = 22,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "PreviousScreenshotBase64",
            ParameterType = typeof(string),
            Position = 23,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "PreviousScreenshotMediaType",
            ParameterType = typeof(string),
            Position = 24,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ScreenObservation",
            ParameterType = typeof(string),
            Position = 25,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "OffscreenScrollAdvisory",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
            Position = 26,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "FallbackScreenshotBase64",
            ParameterType = typeof(string),
            Position = 27,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "FallbackMediaType",
            ParameterType = typeof(string),
            Position = 28,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "FallbackDisplayWidthInPixels",
            ParameterType = typeof(int?),
            Position = 29,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "FallbackDisplayHeightInPixels",
            ParameterType = typeof(int?),
            Position = 30,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "VisualFallbackProvider",
            ParameterType = typeof(string),
            Position = 31,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "VisualFallbackModel",
            ParameterType = typeof(string),
            Position = 32,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "PrepassStuckSignal",
            ParameterType = typeof(bool?),
            Position = 33,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ClientTimings",
            ParameterType = typeof(global::System.Collections.Generic.IReadOnlyDictionary<string, double>),
            Position = 34,
            HasDefaultValue = false,
            DefaultValue = null,
        },
    };

    /// <summary>
    /// Writes a TurnRequest straight to the writer without going through property metadata.
    /// Reference-typed and nullable fields are written only when non-null, matching the context's
    /// WhenWritingNull default. The two int and two bool fields are always written. For example, a
    /// request with only TraceId "t1", a 1920 by 1080 display and both support flags false produces
    /// a five-property object: the trace id, two numbers and two false booleans.
    /// </summary>
    private void TurnRequestSerializeHandler(Utf8JsonWriter writer, global::QuateBex.Core.Protocol.TurnRequest? value)
    {
        // A null request becomes a JSON null rather than an empty object, so a reader sees null
        // and not a request with missing fields.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // Every branch below writes a property name before its value. Each one must stay inside
        // this object, or the writer is left in an invalid state when WriteEndObject runs.
        writer.WriteStartObject();
        // Each field is read once into a local, so the null check and the write both use the same
        // value.
        var valueTraceId = value.TraceId;
        if (valueTraceId is not null)
        {
            writer.WriteString(PropName_trace_id, valueTraceId);
        }

        var valuePlatform = value.Platform;
        if (valuePlatform is not null)
        {
            writer.WriteString(PropName_platform, valuePlatform);
        }

        var valueScreenshotBase64 = value.ScreenshotBase64;
        if (valueScreenshotBase64 is not null)
        {
            writer.WriteString(PropName_screenshot, valueScreenshotBase64);
        }

        var valueMediaType = value.MediaType;
        if (valueMediaType is not null)
        {
            writer.WriteString(PropName_media_type, valueMediaType);
        }

        // The display size is a non-nullable int, so it is written even when zero; a reader cannot
        // tell an unset size from a real 0.
        writer.WriteNumber(PropName_display_width, value.DisplayWidthInPixels);
        writer.WriteNumber(PropName_display_height, value.DisplayHeightInPixels);
        var valueUserMessage = value.UserMessage;
        if (valueUserMessage is not null)
        {
            writer.WriteString(PropName_user_message, valueUserMessage);
        }

        var valueInputSource = value.InputSource;
        if (valueInputSource is not null)
        {
            writer.WriteString(PropName_input_source, valueInputSource);
        }

        var valuePointingMode = value.PointingMode;
        if (valuePointingMode is not null)
        {
            writer.WriteString(PropName_pointing_mode, valuePointingMode);
        }

        var valueResponsePresentation = value.ResponsePresentation;
        if (valueResponsePresentation is not null)
        {
            writer.WriteString(PropName_response_presentation, valueResponsePresentation);
        }

        var valueCompletionSignal = value.CompletionSignal;
        if (valueCompletionSignal is not null)
        {
            writer.WriteString(PropName_completion_signal, valueCompletionSignal);
        }

        // Both support flags are plain bools and are always present in the output. False is
        // written explicitly and is never omitted.
        writer.WriteBoolean(PropName_supports_research_handoff, value.SupportsResearchHandoff);
        writer.WriteBoolean(PropName_supports_deferred_fallback, value.SupportsDeferredFallback);
        // ForceWebGrounding is a bool?, so it has three outcomes. Null leaves the key out, while
        // false and true are written through the NullableBoolean type info, so an explicit false
        // still reaches the receiver.
        bool? valueForceWebGrounding = value.ForceWebGrounding;
        if (valueForceWebGrounding is not null)
        {
            writer.WritePropertyName(PropName_force_web_grounding);
            JsonSerializer.Serialize(writer, valueForceWebGrounding, NullableBoolean);
        }

        // The list is written by its dedicated list handler, which owns the array brackets. Only
        // the property name is written here, so the handler must write exactly one JSON value.
        global::System.Collections.Generic.IReadOnlyList<global::QuateBex.Core.Protocol.RecentContextTurn>? valueRecentContext = value.RecentContext;
        if (valueRecentContext is not null)
        {
            writer.WritePropertyName(PropName_recent_context);
            IReadOnlyListRecentContextTurnSerializeHandler(writer, valueRecentContext);
        }

        // Both dictionaries typed as string to object go through the
        // IReadOnlyDictionaryStringObject type info. How each value is written depends on that
        // metadata, not on this method.
        global::System.Collections.Generic.IReadOnlyDictionary<string, object>? valueMemoryHypothesis = value.MemoryHypothesis;
        if (valueMemoryHypothesis is not null)
        {
            writer.WritePropertyName(PropName_memory_hypothesis);
            JsonSerializer.Serialize(writer, valueMemoryHypothesis, IReadOnlyDictionaryStringObject);
        }

        global::System.Collections.Generic.IReadOnlyDictionary<string, object>? valueLocalEvidence = value.LocalEvidence;
        if (valueLocalEvidence is not null)
        {
            writer.WritePropertyName(PropName_local_evidence);
            JsonSerializer.Serialize(writer, valueLocalEvidence, IReadOnlyDictionaryStringObject);
        }

        // PointCandidates is written as an array by its own handler. An empty list is not null, so
        // it still produces the key with an empty array.
        global::System.Collections.Generic.IReadOnlyList<global::QuateBex.Core.Protocol.PointCandidate>? valuePointCandidates = value.PointCandidates;
        if (valuePointCandidates is not null)
        {
            writer.WritePropertyName(PropName_point_candidates);
            IReadOnlyListPointCandidateSerializeHandler(writer, valuePointCandidates);
        }

        var valueAnnotatedScreenshotBase64 = value.AnnotatedScreenshotBase64;
        if (valueAnnotatedScreenshotBase64 is not null)
        {
            writer.WriteString(PropName_annotated_screenshot, valueAnnotatedScreenshotBase64);
        }

        var valueAnnotatedMediaType = value.AnnotatedMediaType;
        if (valueAnnotatedMediaType is not null)
        {
            writer.WriteString(PropName_annotated_media_type, valueAnnotatedMediaType);
        }

        // AlreadyActiveControlLabels, SelectedSkillIds and OffscreenScrollAdvisory share
        // IReadOnlyListStringSerializeHandler. Changing that handler changes all three outputs.
        global::System.Collections.Generic.IReadOnlyList<string>? valueAlreadyActiveControlLabels = value.AlreadyActiveControlLabels;
        if (valueAlreadyActiveControlLabels is not null)
        {
            writer.WritePropertyName(PropName_already_active_control_labels);
            IReadOnlyListStringSerializeHandler(writer, valueAlreadyActiveControlLabels);
        }

        global::System.Collections.Generic.IReadOnlyList<string>? valueSelectedSkillIds = value.SelectedSkillIds;
        if (valueSelectedSkillIds is not null)
        {
            writer.WritePropertyName(PropName_selected_skill_ids);
            IReadOnlyListStringSerializeHandler(writer, valueSelectedSkillIds);
        }

        // The previous-turn strings are separate fields and are each checked on their own. A
        // screenshot can therefore be sent without its media type, and the reverse, if the caller
        // sets only one.
        var valuePreviousObserve = value.PreviousObserve;
        if (valuePreviousObserve is not null)
        {
            writer.WriteString(PropName_previous_observe, valuePreviousObserve);
        }

        var valuePreviousScreenshotBase64 = value.PreviousScreenshotBase64;
        if (valuePreviousScreenshotBase64 is not null)
        {
            writer.WriteString(PropName_previous_screenshot, valuePreviousScreenshotBase64);
        }

        var valuePreviousScreenshotMediaType = value.PreviousScreenshotMediaType;
        if (valuePreviousScreenshotMediaType is not null)
        {
            writer.WriteString(PropName_previous_screenshot_media_type, valuePreviousScreenshotMediaType);
        }

        var valueScreenObservation = value.ScreenObservation;
        if (valueScreenObservation is not null)
        {
            writer.WriteString(PropName_screen_observation, valueScreenObservation);
        }

        global::System.Collections.Generic.IReadOnlyList<string>? valueOffscreenScrollAdvisory = value.OffscreenScrollAdvisory;
        if (valueOffscreenScrollAdvisory is not null)
        {
            writer.WritePropertyName(PropName_offscreen_scroll_advisory);
            IReadOnlyListStringSerializeHandler(writer, valueOffscreenScrollAdvisory);
        }

        var valueFallbackScreenshotBase64 = value.FallbackScreenshotBase64;
        if (valueFallbackScreenshotBase64 is not null)
        {
            writer.WriteString(PropName_fallback_screenshot, valueFallbackScreenshotBase64);
        }

        var valueFallbackMediaType = value.FallbackMediaType;
        if (valueFallbackMediaType is not null)
        {
            writer.WriteString(PropName_fallback_media_type, valueFallbackMediaType);
        }

        // The fallback dimensions are int?, unlike the primary ones, so both are left out when
        // null. A value of 0 is still written, because only null is skipped.
        int? valueFallbackDisplayWidthInPixels = value.FallbackDisplayWidthInPixels;
        if (valueFallbackDisplayWidthInPixels is not null)
        {
            writer.WritePropertyName(PropName_fallback_display_width);
            JsonSerializer.Serialize(writer, valueFallbackDisplayWidthInPixels, NullableInt32);
        }

        int? valueFallbackDisplayHeightInPixels = value.FallbackDisplayHeightInPixels;
        if (valueFallbackDisplayHeightInPixels is not null)
        {
            writer.WritePropertyName(PropName_fallback_display_height);
            JsonSerializer.Serialize(writer, valueFallbackDisplayHeightInPixels, NullableInt32);
        }

        var valueVisualFallbackProvider = value.VisualFallbackProvider;
        if (valueVisualFallbackProvider is not null)
        {
            writer.WriteString(PropName_visual_fallback_provider, valueVisualFallbackProvider);
        }

        var valueVisualFallbackModel = value.VisualFallbackModel;
        if (valueVisualFallbackModel is not null)
        {
            writer.WriteString(PropName_visual_fallback_model, valueVisualFallbackModel);
        }

        // PrepassStuckSignal follows the same three-way rule as ForceWebGrounding: absent when
        // null, explicit true or false otherwise.
        bool? valuePrepassStuckSignal = value.PrepassStuckSignal;
        if (valuePrepassStuckSignal is not null)
        {
            writer.WritePropertyName(PropName_prepass_stuck_signal);
            JsonSerializer.Serialize(writer, valuePrepassStuckSignal, NullableBoolean);
        }

        // ClientTimings is written last, just before the object closes. Its doubles are written by
        // the string-to-double dictionary handler.
        global::System.Collections.Generic.IReadOnlyDictionary<string, double>? valueClientTimings = value.ClientTimings;
        if (valueClientTimings is not null)
        {
            writer.WritePropertyName(PropName_client_timings);
            IReadOnlyDictionaryStringDoubleSerializeHandler(writer, valueClientTimings);
        }

        // Closes the object opened at the top. Every non-null path above has returned to this
        // level by now.
        writer.WriteEndObject();
    }
}

public sealed partial class QuateBexJsonContext
{
    /// <summary>
    /// Typed accessor for TurnResponse metadata, used to serialize or deserialize that type through
    /// this context.
    /// </summary>
    public JsonTypeInfo<global::QuateBex.Core.Protocol.TurnResponse> TurnResponse
    {
        // The first read asks the context's Options for the type info and caches the cast result
        // in _TurnResponse. Later reads return the cached instance without another lookup.
        get => _TurnResponse ??= (JsonTypeInfo<global::QuateBex.Core.Protocol.TurnResponse>)Options.GetTypeInfo(typeof(global::QuateBex.Core.Protocol.TurnResponse));
    }

    /// <summary>
    /// Builds the TurnResponse type info for the given options. If the options carry a custom
    /// converter for TurnResponse, that converter's info is used and the object metadata below is
    /// never built.
    /// </summary>
    private JsonTypeInfo<global::QuateBex.Core.Protocol.TurnResponse> Create_TurnResponse(JsonSerializerOptions options)
    {
        // The TryGet succeeds only when a runtime custom converter applies. The object-info branch
        // is the fallback path for the default, property-by-property handling.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::QuateBex.Core.Protocol.TurnResponse>(options, out JsonTypeInfo<global::QuateBex.Core.Protocol.TurnResponse> jsonTypeInfo))
        {
            var objectInfo = new JsonObjectInfoValues<global::QuateBex.Core.Protocol.TurnResponse>
            {
                // ObjectCreator is null, so no instance is made by a parameterless constructor.
                // Reads go through the parameterized creator, which sets all eight init-only
                // properties at once from args. Each args index must match the Position in
                // TurnResponseCtorParamInit and the slot in TurnResponsePropInit; for example,
                // args[3] is cast to RenderCue and feeds Cue.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new TurnResponse { ResolveTurnTraceId = ((string)args[0]), Say = ((string)args[1]), Observe = ((string)args[2]), Cue = ((global::QuateBex.Core.Protocol.RenderCue)args[3]), ResolvedCue = ((global::QuateBex.Core.Protocol.ResolvedCue)args[4]), Memory = ((global::QuateBex.Core.Protocol.MemoryOp)args[5]), Investigation = ((global::QuateBex.Core.Protocol.InvestigationOp)args[6]), ResearchHandoff = ((global::QuateBex.Core.Protocol.ResearchHandoff)args[7]) },
                PropertyMetadataInitializer = _ => TurnResponsePropInit(options),
                ConstructorParameterMetadataInitializer = TurnResponseCtorParamInit,
                SerializeHandler = TurnResponseSerializeHandler,
            };

            // The finished info combines the property list, the constructor parameters and the
            // fast write handler. It is created only in this branch, so a custom converter's info
            // keeps its own settings.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::QuateBex.Core.Protocol.TurnResponse>(options, objectInfo);
            // Null NumberHandling means the options' setting applies to TurnResponse instead of a
            // per-type override.
            jsonTypeInfo.NumberHandling = null;
        }

        // Both branches record this context as the resolver that produced the info, so the
        // custom-converter path is tagged too.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Describes the eight TurnResponse properties in slots 0 through 7, in the same order as the
    /// constructor parameters and the creator's args. Every setter throws, so values can only
    /// arrive through the creator. Each JsonPropertyName is the camelCase key used on the wire,
    /// such as "resolveTurnTraceID" with its upper-case ID.
    /// </summary>
    private static JsonPropertyInfo[] TurnResponsePropInit(JsonSerializerOptions options)
    {
        // The array size must equal the number of properties filled below. Adding a property
        // without resizing fails at runtime with an index out of range.
        var properties = new JsonPropertyInfo[8];

        // Converter is null, so the default converter for string is used. IgnoreCondition is null,
        // so the context-wide WhenWritingNull rule decides when the property is skipped.
        var info0 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).ResolveTurnTraceId,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ResolveTurnTraceId",
            JsonPropertyName = "resolveTurnTraceID",
        };

        // Each descriptor becomes a JsonPropertyInfo bound to these options, so the list is tied
        // to the options instance passed in.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).Say,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Say",
            JsonPropertyName = "say",
        };

        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).Observe,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Observe",
            JsonPropertyName = "observe",
        };

        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

        // The nested message types, from RenderCue on, use the same descriptor shape. How their
        // contents are written is left to their own metadata and handlers.
        var info3 = new JsonPropertyInfoValues<global::QuateBex.Core.Protocol.RenderCue>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).Cue,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Cue",
            JsonPropertyName = "cue",
        };

        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

        var info4 = new JsonPropertyInfoValues<global::QuateBex.Core.Protocol.ResolvedCue>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).ResolvedCue,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ResolvedCue",
            JsonPropertyName = "resolvedCue",
        };

        properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

        var info5 = new JsonPropertyInfoValues<global::QuateBex.Core.Protocol.MemoryOp>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).Memory,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Memory",
            JsonPropertyName = "memory",
        };

        properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

        var info6 = new JsonPropertyInfoValues<global::QuateBex.Core.Protocol.InvestigationOp>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).Investigation,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Investigation",
            JsonPropertyName = "investigation",
        };

        properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

        // ResearchHandoff takes the last slot, 7, and so its creator argument is also index 7.
        var info7 = new JsonPropertyInfoValues<global::QuateBex.Core.Protocol.ResearchHandoff>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::QuateBex.Core.Protocol.TurnResponse),
            Converter = null,
            Getter = static obj => ((global::QuateBex.Core.Protocol.TurnResponse)obj).ResearchHandoff,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ResearchHandoff",
            JsonPropertyName = "researchHandoff",
        };

        // Slot 7 completes the array. A new TurnResponse member needs a descriptor here, a
        // constructor entry and a creator argument, all at the same index.
        properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

        return properties;
    }

    /// <summary>
    /// Lists the eight creator parameters of TurnResponse. The order here decides which args index
    /// each JSON property is delivered to during deserialization.
    /// </summary>
    private static JsonParameterInfoValues[] TurnResponseCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // None of these parameters has a default value, so a property missing from the JSON
            // reaches the creator as the type's default, which is null for each of these reference
            // types.
            Name = "ResolveTurnTraceId",
            ParameterType = typeof(string),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "Say",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "Observe",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "Cue",
            ParameterType = typeof(global::QuateBex.Core.Protocol.RenderCue),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ResolvedCue",
            ParameterType = typeof(global::QuateBex.Core.Protocol.ResolvedCue),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "Memory",
            ParameterType = typeof(global::QuateBex.Core.Protocol.MemoryOp),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "Investigation",
            ParameterType = typeof(global::QuateBex.Core.Protocol.InvestigationOp),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
        },
        new JsonParameterInfoValues
        {
            Name = "ResearchHandoff",
            ParameterType = typeof(global::QuateBex.Core.Protocol.ResearchHandoff),
            Position = 7,
            HasDefaultValue = false,
            DefaultValue = null,
        },
    };

    /// <summary>
    /// Fast write path for TurnResponse, registered as the SerializeHandler in Create_TurnResponse.
    /// It applies the same null-skipping rule as the TurnRequest handler, and the five nested
    /// objects go through their own handlers.
    /// </summary>
    private void TurnResponseSerializeHandler(Utf8JsonWriter writer, global::QuateBex.Core.Protocol.TurnResponse? value)
    {
        // A null response is written as a JSON null value, not an empty object.
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        // The output order follows the property slots: the three strings, then Cue, ResolvedCue,
        // Memory, Investigation and ResearchHandoff.
        writer.WriteStartObject();
        var valueResolveTurnTraceId = value.ResolveTurnTraceId;
        if (valueResolveTurnTraceId is not null)
        {
            writer.WriteString(PropName_resolveTurnTraceID, valueResolveTurnTraceId);
        }

        var valueSay = value.Say;
        if (valueSay is not null)
        {
            writer.WriteString(PropName_say, valueSay);
        }

        var valueObserve = value.Observe;
        if (valueObserve is not null)
        {
            writer.WriteString(PropName_observe, valueObserve);
        }

        // A nested object is written only when present. When Cue is null, neither the "cue" key
        // nor a null value appears, so a reader has to treat an absent key as null.
        global::QuateBex.Core.Protocol.RenderCue? valueCue = value.Cue;
        if (valueCue is not null)
        {
            writer.WritePropertyName(PropName_cue);
            RenderCueSerializeHandler(writer, valueCue);
        }

        global::QuateBex.Core.Protocol.ResolvedCue? valueResolvedCue = value.ResolvedCue;
        if (valueResolvedCue is not null)
        {
            writer.WritePropertyName(PropName_resolvedCue);
            ResolvedCueSerializeHandler(writer, valueResolvedCue);
        }

        global::QuateBex.Core.Protocol.MemoryOp? valueMemory = value.Memory;
        if (valueMemory is not null)
        {
            writer.WritePropertyName(PropName_memory);
            MemoryOpSerializeHandler(writer, valueMemory);
        }

        global::QuateBex.Core.Protocol.InvestigationOp? valueInvestigation = value.Investigation;
        if (valueInvestigation is not null)
        {
            writer.WritePropertyName(PropName_investigation);
            InvestigationOpSerializeHandler(writer, valueInvestigation);
        }

        // ResearchHandoff is the last optional member written before the object closes.
        global::QuateBex.Core.Protocol.ResearchHandoff? valueResearchHandoff = value.ResearchHandoff;
        if (valueResearchHandoff is not null)
        {
            writer.WritePropertyName(PropName_researchHandoff);
            ResearchHandoffSerializeHandler(writer, valueResearchHandoff);
        }

        // Closes the response object. The nested handlers above each write one complete value,
        // which keeps the nesting balanced.
        writer.WriteEndObject();
    }
}

public sealed partial class QuateBexJsonContext
{
    /// <summary>
    /// Typed accessor for VisualFallbackResult, one of the root types listed on the context.
    /// </summary>
    public JsonTypeInfo<global::QuateBex.Core.Protocol.VisualFallbackResult> VisualFallbackResult
    {
        // Caches the first Options.GetTypeInfo result in _VisualFallbackResult, so repeated reads
        // return the same instance.
        get => _VisualFallbackResult ??= (JsonTypeInfo<global::QuateBex.Core.Protocol.VisualFallbackResult>)Options.GetTypeInfo(typeof(global::QuateBex.Core.Protocol.VisualFallbackResult));
    }
}
