/*
 * Declares the AI-side types nested in Common.Ai: small enums, interfaces for abilities and
 * strategies, and mutable state structs. It also holds a debug visualizer path. VisualizerClient
 * hands out VisualizerDrawer objects bound to a layer. Each draw call builds a command object that
 * writes a byte header and payload, and the client sends those bytes over a TCP socket, which it
 * opens on first use. VisualizationHelper walks a scenario tree recursively and lays it out as a
 * fan of links through one drawer. AiTemplateDescData loads AI template descriptions from storage
 * files or an XDocument, drops duplicate ids, and defines the field order of the template's binary
 * form.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace Shared.Battle
{
    // Contains inner structures.
    public abstract partial class Common
    {
        // Main class that describes AI representation.
        protected partial class Ai
        {
            /// <summary>
            /// A mutable value type holding one progress counter; assigning it copies the counter,
            /// so changing a copy leaves the original unchanged.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
            public struct StateTeem
            {
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int progress;
            }

            protected enum StrategyResult
            {
                /// <summary>
                /// Run is the first member, so it is also the default value (0) of any unset
                /// StrategyResult field.
                /// </summary>
                Run,
                Success,
                Fail
            }

            // Will use short
            // DON'T USE ENUM AS IDENTIFICATORS
            protected enum UnitDesc : short
            {
                /// <summary>
                /// The enum is backed by short, so every value must fit in -32768..32767. Heroes
                /// take 1 to 13, red creeps 1000 to 1002 and blue creeps 1012 to 1014, so each blue
                /// value is the red one plus 12; Unnown is 9999. No member is 0, so a default
                /// UnitDesc matches none of them.
                /// </summary>
                Captain = 1,
                Mercenary = 2,
                Demolisher = 3,
                Gunsmith = 4,
                Psycho = 5,
                Teleporter = 6,
                Avenger = 7,
                Pitcher = 8,
                Ursa = 9,
                Witch = 10,
                Priest = 11,
                Rogue = 12,
                Tinker = 13,
                Red_Melee_Creep = 1000,
                Red_Range_Creep = 1001,
                Red_Heavy_Creep = 1002,
                Blue_Melee_Creep = 1012,
                Blue_Range_Creep = 1013,
                Blue_Heavy_Creep = 1014,
                Unnown = 9999

            }

            protected enum UnitType
            {
                /// <summary>
                /// Members count up from Tower (0) to Other (5), and Count is 6, the number of
                /// kinds before it. It can therefore size arrays indexed by UnitType, but only
                /// while it stays the last member.
                /// </summary>
                [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "Tower", Justification = "Reviewed.")]
                Tower,
                Creep,
                Hero,
                Neutral,
                Summoned,
                Other,
                Count
            }

            protected enum AbilityType
            {
                /// <summary>
                /// Returned by IAbilityDescription.GetAbilityType; ToSelf is 0 and therefore the
                /// default value.
                /// </summary>
                ToSelf,
                ToTarget,
                ToPoint,
                ToDirection,
            }

            protected enum GlyphType : short
            {
                /// <summary>
                /// Each kind is its own bit, so kinds combine with | and are tested with &amp;.
                /// Speed is 1, Haste 16 and Other 32, and Any sets all six bits, which is 63.
                /// Example: Speed | Damage is 5, and (5 &amp; Damage) is nonzero. A new kind needs
                /// the next free bit and must also be added to Any.
                /// </summary>
                Speed = 1 << 0,
                Regen = 1 << 1,
                Damage = 1 << 2,
                Survival = 1 << 3,
                Haste = 1 << 4,
                Other = 1 << 5,
                Any = Speed | Regen | Damage | Survival | Haste | Other
            }

            protected enum CreepType : byte
            {
                /// <summary>
                /// Backed by byte, with Melee 0, Range 1, Heavy 2 and Other 3.
                /// </summary>
                Melee,
                Range,
                Heavy,
                Other
            }

            protected interface IAbility
            {
                /// <summary>
                /// The unit is addressed by its index, and the state and world are passed in on
                /// every call; the bool result is the only feedback Apply gives its caller.
                /// </summary>
                bool Apply(int unitIndex, AbilityTarget target, StateWorld state, World world);

                int GetCastTime();
            }

            protected interface IAbilityDescription : IAbility
            {
                /// <summary>
                /// Extends IAbility with descriptive getters, so one implementation both describes
                /// an ability and applies it.
                /// </summary>
                string GetName();

                AbilityType GetAbilityType();

                int GetCooldownTime();

                float GetRange();

                TargetSelectorHumanInput GetTargetSelector();
            }

            protected interface IDirectionComparer<T>
            {
                /// <summary>
                /// Takes a single value, so the other side of the comparison has to live inside the
                /// implementing object.
                /// </summary>
                int Compare(T value);
            }

            protected interface IDispatch
            {
                /// <summary>
                /// Advances the dispatch by dt against the given state and world. Copy returns a
                /// new IDispatch, so a dispatch can be duplicated.
                /// </summary>
                bool Tick(StateWorld state, World world, int dt);

                IDispatch Copy();
            }

            protected interface IEngineStrategy
            {
                /// <summary>
                /// OnNewTick and Tick take the same selfIndex, world and state. Only Tick also
                /// receives the CommandQueue and the time step dt.
                /// </summary>
                void Actualize(Actualizer actualizer);

                void OnNewTick(int selfIndex, World world, StateWorld state);

                bool Tick(CommandQueue commandQueue, int selfIndex, World world, StateWorld state, int dt);
            }

            // Arc type
            protected enum ArcType : byte
            {
                /// <summary>
                /// ArcCmd writes this as a single byte, so the numbering 0, 1, 2 is part of the
                /// message sent to the visualizer, and reordering members changes what the receiver
                /// reads.
                /// </summary>
                Open,
                Chord, // Линия, отсекающая дугу (хорда)
                Round, // От хорда до линии окружности - на которую опит хорду
            }

            // UnitStateSlot with событий
            [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
            protected struct StateSlotData
            {
                /// <summary>
                /// A mutable value type: assigning it copies all three fields, so an edit made
                /// through a local copy does not reach an array element.
                /// </summary>
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int synonim; // Used only when StateSlot.Type = Unknowm and StateSlot.Синоним != NONE. This value should be unique (can be id value from UnitStateSlot).
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int tillTime;
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StateSlot state;
            }

            // UnitState с событиями
            [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
            protected struct StateUnitData
            {
                /// <summary>
                /// Copying a StateUnitData duplicates every field by value, including the six
                /// StatusData entries. Whether slots shares storage with the copy depends on
                /// ArrayRef.
                /// </summary>
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public bool untargetable;

                /// <summary>
                /// Example: with the bit layout shown, a value of 1 marks the unit visible to
                /// RedTeam only, 2 to GreenTeam only, and 3 to both.
                /// </summary>
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public byte visibility; // One bit for each team : 000000{GreenTeam}{RedTeam}

                // State slot section
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int helth;               // HP
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public Vector2D position;       // Позиция юнита
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public ArrayRef slots; // Texture 'adds' (status bar)
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public float speed; // Move speed
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public float incomingDemageReduction;      // Hero patch for demage story.

                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int busyToTime;         // Приостанавливает все действия
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int noMoveTillTime;  // Запрещает движение

                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public int summonersPowerReadiness;

                // Status effects
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StatusData statusMercenarySlow;
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StatusData statusTeleporterSlow;
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StatusData statusTeleporterHaste;
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StatusData statusPsychoHarpoon;
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StatusData statusPsychoSlow;
                [SuppressMessage("Microsoft.StyleCop.CSharp.ReadabilityRules", "SA1300:ElementMustBeginWithUpperCaseLetter", Justification = "Reviewed.")]
                public StatusData statusAvengerDaggerMark;
            }

            // VisualizerDrawer class has methods for drawing new objects
            // on the layer with zIndex
            protected class VisualizerDrawer
            {
                // Visualizer vector command.
                public enum Cmd : byte
                {
                    /// <summary>
                    /// Each value is sent as the first byte of a message, so the numbering (Clear 0
                    /// through BatchNotSelected 14) must match the visualizer, and new commands
                    /// belong at the end. Shape commands are sent by VisualizerDrawer; the batch,
                    /// Reset and Redraw commands are sent by VisualizerClient.
                    /// </summary>
                    Clear,
                    BatchStart,
                    BatchEnd,
                    Point,
                    Line,
                    Arc,
                    Text,
                    Rectangle,
                    Circle,
                    Polygon,
                    BatchBodyStart,
                    Reset,
                    Redraw,
                    BatchSelected,
                    BatchNotSelected,
                }

                // Id of the layer
                private readonly byte layer;
                // Client used to send the commands.
                private readonly VisualizerClient vizualizer;

                // System constructor
                public VisualizerDrawer(byte layer, VisualizerClient vizualizer)
                {
                    // A drawer keeps no drawing state of its own. Every call sends one message at
                    // once through the shared client, and every message carries this layer.
                    this.layer = layer;
                    this.vizualizer = vizualizer;
                }

                // Predefined colors.
                public class Color
                {
                    /// <summary>
                    /// Components are stored as given, with no clamping; the predefined colors use
                    /// values from 0 to 1. Instances are immutable, so the static colors can be
                    /// shared freely, and a change of transparency needs a new instance.
                    /// </summary>
                    public readonly float red;
                    public readonly float green;
                    public readonly float blue;
                    public readonly float opacity;

                    /// <summary>
                    /// Example: new Color(Color.Red, 0.5f) gives (1, 0, 0, 0.5) and leaves
                    /// Color.Red unchanged.
                    /// </summary>
                    public Color(Color color, float opacity)
                    {
                        this.red = color.red;
                        this.green = color.green;
                        this.blue = color.blue;
                        this.opacity = opacity;
                    }

                    public Color(float red, float green, float blue, float opacity)
                    {
                        this.red = red;
                        this.green = green;
                        this.blue = blue;
                        this.opacity = opacity;
                    }

                    //////// Basic
                    [SuppressMessage("Microsoft.Performance", "CA1805:DoNotInitializeUnnecessarily")]
                    public static readonly Color Transparent = new Color(0, 0, 0, 0);
                    public static readonly Color Red = new Color(1, 0, 0, 1);
                    public static readonly Color Green = new Color(0, 1, 0, 1);
                    public static readonly Color Blue = new Color(0, 0, 1, 1);
                    public static readonly Color Black = new Color(0, 0, 0, 1);
                    public static readonly Color Gray = new Color(0.6f, 0.6f, 0.6f, 1);
                    public static readonly Color Purple = new Color(0.72f, 0.21f, 0.8f, 1);
                    public static readonly Color Orange = new Color(1, 0.6f, 0, 1);
                    public static readonly Color BlueLight = new Color(0.52f, 0.8f, 1f, 1);
                    public static readonly Color RedLight = new Color(1, 0.4f, 0.4f, 1);
                    public static readonly Color GreenLight = new Color(0.48f, 1, 0.428f, 1);
                    public static readonly Color GreenDark = new Color(0, 0.5f, 0, 1);

                    public void Serialize(BinaryWriter writer)
                    {
                        // Always writes four 4-byte floats, 16 bytes in all, in red, green, blue,
                        // opacity order; every shape command embeds this block.
                        writer.Write(red);
                        writer.Write(green);
                        writer.Write(blue);
                        writer.Write(opacity);
                    }
                }

                // ClearScene all on layer
                public void ClearScene()
                {
                    // This message is built by hand rather than through ICmd, so it is only two
                    // bytes long, the command and then the layer, with no zIndex.
                    vizualizer.SendCommand(new[] { (byte)Cmd.Clear, layer });
                }

                // Draw line
                public void DrawLine(byte zIndex, Vector2D start, Vector2D end, Color strokeColor)
                {
                    // Lines carry no fill flag; the color is used only for the stroke.
                    SendCommand(new LineCmd(layer, zIndex, start, end, strokeColor));
                }

                /// <summary>
                /// Math.PI / 6.0 radians is 30 degrees; DrawArrow turns the head strokes by it, one
                /// way and then the other.
                /// </summary>
                private static readonly Vector2D arrowAngle = new Vector2D(Math.PI / 6.0);

                // Draw arrow
                public void DrawArrow(byte zIndex, Vector2D start, Vector2D end, Color strokeColor)
                {
                    // Sends three separate line messages: the shaft, then two head strokes from
                    // end. The head vectors start from start - end, which points back along the
                    // shaft, are turned by arrowAngle through Rotate and RotateBack, and are
                    // scaled by 0.07. The head therefore grows with the arrow: a shaft of length
                    // 10 gives strokes of about 0.7. If start equals end, the head strokes have
                    // zero length.
                    SendCommand(new LineCmd(layer, zIndex, start, end, strokeColor));

                    Vector2D shortvec = start - end;
                    Vector2D shortArrowVec = shortvec;
                    shortArrowVec.Rotate(arrowAngle);

                    SendCommand(new LineCmd(layer, zIndex, end, end + (shortArrowVec * 0.07f), strokeColor));

                    Vector2D shortArrowVec2 = shortvec;
                    shortArrowVec2.RotateBack(arrowAngle);
                    SendCommand(new LineCmd(layer, zIndex, end, end + (shortArrowVec2 * 0.07f), strokeColor));
                }

                // DrawArc
                public void DrawArc(byte zIndex, Vector2D center, float radius, float startAngle, float aLength, Color color, bool isStroke, ArcType arcType)
                {
                    // Center, radius and both angles go out as raw floats. No normalisation or
                    // unit conversion happens on this side.
                    SendCommand(new ArcCmd(layer, zIndex, center, radius, startAngle, aLength, color, isStroke, arcType));
                }

                // DrawCircle
                public void DrawCircle(byte zIndex, Vector2D point, float radius, Color color, bool isStroke = false)
                {
                    // isStroke defaults to false, so a call that leaves it out sends the
                    // non-stroke form.
                    SendCommand(new CircleCmd(layer, zIndex, point, radius, color, isStroke));
                }

                // Draw polygon
                public void DrawPolygon(byte zIndex, Vector2D[] points, Color color, bool isStroke)
                {
                    // The points array is serialized inside this same call, so the caller may
                    // reuse it once DrawPolygon returns. The count is written first, so an empty
                    // array gives a message with count 0 and no points.
                    SendCommand(new PolygonCmd(layer, zIndex, points, color, isStroke));
                }

                // Draw text
                public void DrawText(byte zIndex, Vector2D center, string text, float size, Color color)
                {
                    // The text is converted to UTF-8 when the command is built, so a null text
                    // throws from Encoding.GetBytes before anything is sent.
                    SendCommand(new TextCmd(layer, zIndex, center, text, size, color));
                }

                // Draw text of the default size (-1)
                public void DrawText(byte zIndex, Vector2D center, string text, Color color)
                {
                    DrawText(zIndex, center, text, -1, color);
                }

                // Draw rectangle
                public void DrawRect(byte zIndex, Vector2D leftTop, Vector2D size, Color color, bool isStroke)
                {
                    // leftTop and size are sent as two separate vectors, in that order, with no
                    // change.
                    SendCommand(new RectangleCmd(layer, zIndex, leftTop, size, color, isStroke));
                }

                // Map.NavMesh draw methods
                public void DrawNavMeshNode(byte zIndex, NavMeshNode node, Color color, bool isStroke)
                {
                    // Each edge adds both of its endpoints. The set drops repeats, so a corner
                    // shared by two edges is sent once, as far as Vector2D equality matches the
                    // two positions. The result goes out as a single polygon, in the order the set
                    // yields its items.
                    var vertices = new HashSet<Vector2D>();
                    foreach (NavMeshNodeBorder border in node.edges)
                    {
                        vertices.Add(border.GetStart().position);
                        vertices.Add(border.GetEnd().position);
                    }

                    SendCommand(new PolygonCmd(layer, zIndex, vertices.ToArray(), color, isStroke));
                }

                // Draw NavMesh
                public void DrawNavMesh(byte zIndex, Map map, bool onlyBorders)
                {
                    // Основные стороны
                    foreach (NavMeshNode node in map.navMesh)
                    {
                        // Each node draws all of its own edges in gray, so when onlyBorders is
                        // false an edge shared by two nodes is drawn once from each side.
                        foreach (NavMeshNodeBorder border in node.edges)
                        {
                            // With onlyBorders set, edges that have a neighbor node are skipped.
                            // Only edges with nothing on the other side remain, which gives the
                            // outline of the mesh.
                            if (onlyBorders && border.neighbor != null)
                            {
                                continue;
                            }

                            DrawLine(zIndex, border.GetStart().position, border.GetEnd().position, Color.Gray);                            
                        }
                    }

                    // и ключевые точки
                    if (!onlyBorders)
                    {
                        // Map vertices are drawn as red circles of radius 0.1, non-stroke, and
                        // only in the full view.
                        foreach (Vertice vertex in map.vertices)
                        {
                            DrawCircle(zIndex, vertex.position, 0.1f, Color.Red, false);
                        }
                    }
                }

                private void SendCommand(ICmd cmd)
                {
                    // The command is serialized right away and the bytes go to the client, which
                    // connects first if needed. A failed connect or send throws out of the draw
                    // call, since nothing here catches it.
                    vizualizer.SendCommand(cmd.Serialize());
                }

                //////// Draw cmd structures here
                private abstract class ICmd
                {
                    /// <summary>
                    /// Base of every shape message. It fixes the 3-byte header of command, layer
                    /// and zIndex, and subclasses append only their payload.
                    /// </summary>
                    private readonly Cmd type;
                    private readonly byte layer;
                    private readonly byte zIndex;

                    protected ICmd(Cmd type, byte layer, byte zIndex)
                    {
                        this.type = type;
                        this.layer = layer;
                        this.zIndex = zIndex;
                    }

                    public byte[] Serialize()
                    {
                        // Writes the header, then calls the protected overload for the payload.
                        // ToArray is taken after the using block, so everything written has been
                        // flushed, and MemoryStream.ToArray still works after the writer has
                        // closed the stream.
                        MemoryStream ms = new MemoryStream();

                        using (BinaryWriter writer = new BinaryWriter(ms))
                        {
                            writer.Write((byte)type);
                            writer.Write(layer);
                            writer.Write(zIndex);
                            Serialize(writer);
                        }

                        return ms.ToArray();
                    }

                    /// <summary>
                    /// Implementations must write fields in exactly the order the visualizer reads
                    /// them. The message has no length prefix or field tags to recover from a
                    /// mismatch.
                    /// </summary>
                    protected abstract void Serialize(BinaryWriter writer);
                }

                private class PolygonCmd : ICmd
                {
                    /// <summary>
                    /// Payload after the header: point count as a 4-byte int, the stroke flag as
                    /// one byte, the 16-byte color, then x and y of each point. Here the color
                    /// comes before the variable part, while rectangles, arcs, circles and lines
                    /// write it last.
                    /// </summary>
                    private readonly Vector2D[] points;
                    private readonly bool isStroke;
                    private readonly Color color;
                    public PolygonCmd(byte layer, byte zIndex, Vector2D[] points, Color color, bool isStroke)
                        : base(Cmd.Polygon, layer, zIndex)
                    {
                        this.points = points;
                        this.isStroke = isStroke;
                        this.color = color;
                    }

                    protected override void Serialize(BinaryWriter writer)
                    {
                        writer.Write(points.Length);
                        writer.Write(isStroke);
                        this.color.Serialize(writer);
                        foreach (Vector2D point in points)
                        {
                            writer.Write(point.x);
                            writer.Write(point.y);
                        }
                    }
                }

                private class RectangleCmd : ICmd
                {
                    /// <summary>
                    /// Payload: leftTop x and y, size x and y, the stroke flag, then the color.
                    /// </summary>
                    private readonly Vector2D leftTop;
                    private readonly Vector2D size;
                    private readonly bool isStroke;
                    private readonly Color color;
                    public RectangleCmd(byte layer, byte zIndex, Vector2D leftTop, Vector2D size, Color color, bool isStroke)
                        : base(Cmd.Rectangle, layer, zIndex)
                    {
                        this.leftTop = leftTop;
                        this.size = size;
                        this.isStroke = isStroke;
                        this.color = color;
                    }

                    protected override void Serialize(BinaryWriter writer)
                    {
                        writer.Write(leftTop.x);
                        writer.Write(leftTop.y);
                        writer.Write(size.x);
                        writer.Write(size.y);
                        writer.Write(isStroke);
                        this.color.Serialize(writer);
                    }
                }
            
                private class ArcCmd : ICmd
                {
                    /// <summary>
                    /// Payload: center x and y, then radius, startAngle and aLength as 4-byte
                    /// floats, the stroke flag, the arc type as one byte, and the color last. The
                    /// write order differs from the constructor's parameter order, and only the
                    /// write order matters to the receiver.
                    /// </summary>
                    private readonly Vector2D center;
                    private readonly float radius;
                    private readonly float startAngle; // Y текстуры смотрит вниз, поэтому в этих координатах по часовой, в неисковерканных - против часовой
                    private readonly float aLength; // Дуга против часовой
                    private readonly ArcType arcType;
                    private readonly bool isStroke;
                    private readonly Color color;
                    public ArcCmd(byte layer, byte zIndex, Vector2D center, float radius, float startAngle, float aLength, Color color, bool isStroke, ArcType arcType)
                        : base(Cmd.Arc, layer, zIndex)
                    {
                        this.center = center;
                        this.radius = radius;
                        this.startAngle = startAngle;
                        this.aLength = aLength;
                        this.isStroke = isStroke;
                        this.arcType = arcType;
                        this.color = color;
                    }

                    protected override void Serialize(BinaryWriter writer)
                    {
                        writer.Write(center.x);
                        writer.Write(center.y);
                        writer.Write(radius);

                        writer.Write(startAngle);
                        writer.Write(aLength);

                        writer.Write(isStroke);
                        writer.Write((byte)arcType);
                        this.color.Serialize(writer);
                    }
                }

                private class CircleCmd : ICmd
                {
                    /// <summary>
                    /// Payload: point x and y, radius as a 4-byte float, the stroke flag, then the
                    /// color.
                    /// </summary>
                    private readonly Vector2D point;
                    private readonly float radius;
                    private readonly bool isStroke;
                    private readonly Color color;
                    public CircleCmd(byte layer, byte zIndex, Vector2D point, float radius, Color color, bool isStroke)
                        : base(Cmd.Circle, layer, zIndex)
                    {
                        this.point = point;
                        this.isStroke = isStroke;
                        this.color = color;
                        this.radius = radius;
                    }

                    protected override void Serialize(BinaryWriter writer)
                    {
                        writer.Write(point.x);
                        writer.Write(point.y);
                        writer.Write(radius);
                        writer.Write(isStroke);
                        this.color.Serialize(writer);
                    }
                }

                private class LineCmd : ICmd
                {
                    /// <summary>
                    /// Payload: start x and y, end x and y, then the color; a line has no stroke
                    /// flag.
                    /// </summary>
                    private readonly Vector2D start;
                    private readonly Vector2D end;
                    private readonly Color strokeColor;
                    public LineCmd(byte layer, byte zIndex, Vector2D start, Vector2D end, Color strokeColor)
                        : base(Cmd.Line, layer, zIndex)
                    {
                        this.start = start;
                        this.end = end;
                        this.strokeColor = strokeColor;
                    }

                    protected override void Serialize(BinaryWriter writer)
                    {
                        writer.Write(start.x);
                        writer.Write(start.y);
                        writer.Write(end.x);
                        writer.Write(end.y);
                        this.strokeColor.Serialize(writer);
                    }
                }

                private class TextCmd : ICmd
                {
                    private readonly Vector2D center;
                    /// <summary>
                    /// Holds UTF-8 bytes rather than the string, so the length sent is a byte
                    /// count, not a character count. For example, "Привет" is 6 characters but 12
                    /// bytes.
                    /// </summary>
                    private readonly byte[] strBytes;
                    private readonly float size;
                    private readonly Color color;
                    public TextCmd(byte layer, byte zIndex, Vector2D center, string text, float size, Color color)
                        : base(Cmd.Text, layer, zIndex)
                    {
                        this.center = center;
                        this.strBytes = System.Text.Encoding.UTF8.GetBytes(text);
                        this.size = size;
                        this.color = color;
                    }

                    protected override void Serialize(BinaryWriter writer)
                    {
                        // Order: byte length, center, color, size, then the raw bytes.
                        // Write(byte[]) adds no prefix of its own, which is why the length is
                        // written first.
                        writer.Write(strBytes.Length);
                        writer.Write(center.x);
                        writer.Write(center.y);
                        this.color.Serialize(writer);
                        writer.Write(size);
                        writer.Write(strBytes);
                    }
                }
            }

            // Client to connect with visualizer.
            protected class VisualizerClient
            {
                // Layers: the scene, and the screen drawn over it.
                public const byte DefaultPlane = 0;
                /// <summary>
                /// GetSceneDrawer passes 0 directly, the same value as DefaultPlane.
                /// </summary>
                public const byte TopScreenPlane = 1;

                /// <summary>
                /// socket is null until the first Connect and again after Close. paused keeps the
                /// last flag the visualizer reported and starts as false.
                /// </summary>
                private Socket socket;
                private bool paused;

                public VisualizerClient()
                {
                }

                private Socket GetSocket()
                {
                    // Every send passes through here, so the connection is opened lazily on first
                    // use and reopened when it is found disconnected.
                    Connect();
                    return socket;
                }

                public void Connect()
                {
                    // A new socket is made only when there is none or Socket.Connected is false.
                    // Connected reflects the last I/O operation, so a lost peer may be noticed
                    // only after a send fails.
                    if (socket == null || !socket.Connected)
                    {
                        socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        // Resolves the local host name and uses the first address returned, then
                        // connects with a blocking call. Resolution or connect failures throw to
                        // the caller.
                        IPHostEntry ipHostInfo = Dns.Resolve("localhost");
                        IPAddress ipAddress = ipHostInfo.AddressList[0];
                        IPEndPoint ipLocalEndPoint = new IPEndPoint(ipAddress, 9966);

                        socket.Connect(ipLocalEndPoint);
                    }
                }

                public bool IsPaused()
                {
                    // Reads the socket field directly without connecting, so it needs a prior
                    // Connect or send. All pending bytes are drained in one read, and only the
                    // last one counts: nonzero means paused. Example: pending bytes 1 then 0 give
                    // false. With nothing pending, the previous answer is returned.
                    if (socket.Available > 0)
                    {
                        byte[] data = new byte[socket.Available];
                        socket.Receive(data);

                        paused = data[data.Length - 1] > 0;
                    }

                    return paused;
                }

                public VisualizerDrawer GetDrawer(byte layer)
                {
                    // Each call makes a new drawer bound to the given layer; all drawers share
                    // this client's socket.
                    return new VisualizerDrawer(layer, this);
                }

                public VisualizerDrawer GetSceneDrawer()
                {
                    return new VisualizerDrawer(0, this);
                }

                public void BatchStart(int id)
                {
                    // The message is the command byte followed by id as a 4-byte little-endian
                    // int, five bytes in all. The other batch and control messages below are a
                    // single command byte each.
                    MemoryStream ms = new MemoryStream();
                    using (BinaryWriter writer = new BinaryWriter(ms))
                    {
                        writer.Write((byte)VisualizerDrawer.Cmd.BatchStart);
                        writer.Write(id);
                    }

                    SendCommand(ms.ToArray());
                } 
                public void BatchBodyStart()
                {
                    SendCommand(new[] { (byte)VisualizerDrawer.Cmd.BatchBodyStart });
                }
                public void BatchNotSelected()
                {
                    SendCommand(new[] { (byte)VisualizerDrawer.Cmd.BatchNotSelected });
                } 
                public void BatchSelected()
                {
                    SendCommand(new[] { (byte)VisualizerDrawer.Cmd.BatchSelected });
                }
                public void BatchEnd()
                {
                    SendCommand(new[] { (byte)VisualizerDrawer.Cmd.BatchEnd });
                }

                public void Reset()
                {
                    SendCommand(new[] { (byte)VisualizerDrawer.Cmd.Reset });
                }

                public void Redraw()
                {
                    SendCommand(new[] { (byte)VisualizerDrawer.Cmd.Redraw });
                }

                public void SendCommand(VisualizerDrawer.Cmd cmd)
                {
                    // Sends only the command byte, for commands that carry no payload.
                    SendCommand(new[] { (byte)cmd });
                }

                public void SendCommand(byte[] cmd)
                {
                    // The bytes go out raw on the TCP stream with no framing, so the receiver has
                    // to find message boundaries from each command's known layout.
                    GetSocket().Send(cmd);
                }

                public void Close()
                {
                    // Shuts down both directions, closes the socket and clears the field, so a
                    // later send reconnects instead of using a closed socket. A second Close finds
                    // null and does nothing.
                    if (socket != null)
                    {
                        socket.Shutdown(SocketShutdown.Both);
                        socket.Close();
                        socket = null;
                    }
                }
            }

            protected static partial class VisualizationHelper
            {
                /// <summary>
                /// Draws one scenario node as a link from position in the direction of angle, then
                /// recurses into its children, spread across sector around the same direction.
                /// node.parent is read for the link length, so node must have a parent. vId is
                /// passed by ref through every call, so the counter advanced by DrawNodePointer
                /// carries across the whole tree in drawing order.
                /// </summary>
                public static void VisualizeScenarioNode(ScenarioTreeNode node, ref int vId, World world, Vector2D position, float angle, float sector, VisualizerClient vizualizer, float size, float linkSize, bool isBest, bool isContinue, float obsoleteReduction)
                {
                    // Для более старых нод отражение плохое (прежде всего, те же условия нарисованы на нижней колонке в виде ревизии старых нод),
                    // но путем корректировки размеров гафическим финтом делаем эталлоны четче, а устаревшее бледнее соотвествующих плохих.
                    obsoleteReduction *= node.obsoleteReduction;
                    // The fading factor multiplies down the tree and becomes the opacity: a parent
                    // at 0.8 and a node at 0.5 give 0.4, and every descendant starts from 0.4. The
                    // phase checks run in order, and a later match replaces an earlier color;
                    // GreenLight remains only when none of them match.
                    var color = VisualizerDrawer.Color.GreenLight;
                    if (node.growRule.GetPhase() == GrowRule.Phase.End)
                    {
                        color = VisualizerDrawer.Color.Gray;
                    }
                    if (node.growRule.GetPhase() >= GrowRule.Phase.ApproachOutpost && node.growRule.GetPhase() < GrowRule.Phase.BackMoveCreeps)
                    {
                        color = VisualizerDrawer.Color.RedLight;
                    }
                    if (node.growRule.GetPhase() >= GrowRule.Phase.BackMoveCreeps)
                    {
                        color = VisualizerDrawer.Color.BlueLight;
                    }
                    // Only the opacity changes; the RGB of the phase color is kept.
                    color = new VisualizerDrawer.Color(color.red, color.green, color.blue, obsoleteReduction);

                    VisualizerDrawer drawer = vizualizer.GetSceneDrawer();
                    // tmp2Vec is the link direction built from angle. It places the link's end and
                    // is also turned to draw the cross stroke.
                    Vector2D tmp2Vec = new Vector2D(angle);

                    float bodyScale = 0.001f; // длину значения значение растим только внутри логической ноды и на обычный логикой шаг ( максимально 0.5 + 1).
                    // Link length scales with the time between parent and node, with a floor of
                    // 50. With linkSize 2, a gap of 300 gives 2 * 300 * 0.001 = 0.6, and a gap of
                    // 10 is raised to 50, giving 0.1.
                    float linkLen = linkSize * Math.Max(50, node.state.time - node.parent.state.time) * bodyScale; //используется для рисования звена графа и смещения target, на который указывает в дальней по сиблингу ноде, находящейся в игнорируемой ветке.

                    // Рисуем звено графа - двигаем позицию на (бывшую) вектор смещения, при выходе на целевоую ноду этот вектор добавка будет = 0
                    Vector2D startPos = position;
                    position += (tmp2Vec * (linkLen));
                    // Links on the best path are purple whatever their phase. The link's end
                    // becomes position for everything drawn after it.
                    drawer.DrawLine(0, startPos, position, isBest ? VisualizerDrawer.Color.Purple : color);
                    // continue нода не должна рисоваться
                    if (!isContinue)
                    {
                        // The cross stroke sits at the middle of the link and at right angles to
                        // it, since the turn is by π/2. Its length is proportional to size, half
                        // on each side.
                        Vector2D orthogonal = tmp2Vec;
                        orthogonal.Rotate(new Vector2D(1.5707963267948966));
                        Vector2D iterPosition = startPos + (tmp2Vec * (linkLen * 0.5f));
                        drawer.DrawLine(0, iterPosition - orthogonal * size * 0.5f,
                                                         iterPosition + orthogonal * size * 0.5f,
                                                         color);
                    }

                    // Drawn at the link's end with the same color and size; this call is the only
                    // place in this method where vId changes.
                    DrawNodePointer(ref vId, world, node, position, vizualizer, drawer, color, size);

                    // Есть дочерние - визуализируем их по возрастанию углов.
                    ScenarioTreeNode bodyNode = null;
                    ScenarioTreeNode nextMainNode = null;
                    int childrenCount = 0;
                    // A single pass over the sibling list picks two candidates. bodyNode is the
                    // last child that stays in the node's phase, or that moves to Attack while the
                    // node is between ApproachOutpost and SearchEnemyMoveCreeps. nextMainNode is
                    // the last Attack child. Later matches overwrite earlier ones.
                    for (ScenarioTreeNode child = node.child; child != null; child = child.sibling)
                    {
                        if ((child.growRule.GetPhase() == node.growRule.GetPhase()) ||
                            ((node.growRule.GetPhase() >= GrowRule.Phase.ApproachOutpost) &&
                             (node.growRule.GetPhase() <= GrowRule.Phase.SearchEnemyMoveCreeps) &&
                             (child.growRule.GetPhase() == GrowRule.Phase.Attack)))
                        {
                            bodyNode = child;
                        }

                        if (child.growRule.GetPhase() == GrowRule.Phase.Attack)
                        {
                            nextMainNode = child;
                        }
                        childrenCount++;
                    }
                    // Computed before the childless exit. A child is marked best only when this
                    // node was best too, so purple traces a single path down from the top call.
                    ScenarioTreeNode best = node.GetBestBranch();

                    // В самом последнем состоянии визуализировать нечего, выходим.
                    if (childrenCount == 0)
                    {
                        return;
                    }

                    // Визуализируемое звено, - первое звено отцовской ветки или рассматриваемая нода.
                    ScenarioTreeNode childNode = (childrenCount % 2 == 0) ? null : nextMainNode;

                    // Если ноды нечётное колличество - выводим первый, как бы рассматриваемый, дополнительной по углу, иначе (пользуюсь тем что все состояния предусматривают волны), то выводим дополнительный.
                    int add = childrenCount;
                    // At most one child is drawn straight ahead, on angle, with the others
                    // arranged around it. Without a bodyNode that child is nextMainNode, and only
                    // for an odd child count. A bodyNode always takes that place, and for an even
                    // count one extra slot is added, so the slot count is odd and a middle slot
                    // exists.
                    if (bodyNode != null)
                    {
                        if (childrenCount % 2 == 0)
                        {
                            add++;
                        }
                        childNode = bodyNode;
                    }

                    // Each slot gets sector / add of the angle; for example, 3 slots in a sector
                    // of 0.9 give an iterAngle of 0.3. The children's size shrinks with the slot
                    // width, childRad = min(0.9 * size, 2 * linkSize * iterAngle / π), so crowded
                    // fans draw smaller marks.
                    float iterAngle = sector / add;
                    float childRad = (float)Math.Min(0.9 * size, (2 * linkSize * (iterAngle / (float)Math.PI)));
                    int outCenteredBranch = -1;
                    if (childNode != null)
                    {
                        // With an odd slot count, the middle slot index is add / 2, for example 1
                        // for three slots. The loop below leaves that slot for the centered child.
                        if (add % 2 != 0)
                        {
                            outCenteredBranch = add / 2;
                        }

                        bool childIsBest = isBest && (childNode == best);
                        // The centered child keeps the parent's direction. It gets the whole
                        // sector when it is the only child and one slot otherwise. A bodyNode
                        // keeps the parent's size and is passed as a continuation, so its link
                        // gets no cross stroke.
                        VisualizeScenarioNode(childNode, ref vId, world, position, angle, childrenCount == 1 ? sector : iterAngle, vizualizer, bodyNode != null ? size : childRad, linkSize, childIsBest, bodyNode != null, obsoleteReduction);
                    }

                    // The remaining children start at angle - sector + iterAngle and step by 2 *
                    // iterAngle. Example with three children, one of them a bodyNode, and sector
                    // s: iterAngle is s/3, the first sibling lands at angle - 2s/3, the middle
                    // slot is jumped, the second sibling lands at angle + 2s/3, and the body child
                    // stays at angle.
                    angle -= sector;
                    angle += iterAngle;
                    int add2 = 0;
                    for (ScenarioTreeNode child = node.child; child != null; child = child.sibling)
                    {
                        // Повтор пропускаем
                        if (child != childNode)
                        {
                            // add2 counts only the siblings drawn in this loop, so the jump
                            // happens just before the sibling that would fall into the middle
                            // slot. When nothing is centered, outCenteredBranch is -1 and never
                            // matches.
                            if (add2 == outCenteredBranch)
                            {
                                angle += (2 * iterAngle);
                            }
                            bool childIsBest = isBest && (child == best);
                            VisualizeScenarioNode(child, ref vId, world, position, angle, iterAngle, vizualizer, childRad, linkSize, childIsBest, false, obsoleteReduction);
                            add2++;
                            angle += (2 * iterAngle);
                        }
                    }
                }
            }
        } // Ai class declaration end

        // AI templates data

        // Holds object behavioral data
        public partial class AiTemplateDescData : BinarySerializer.IDataStruct, ISerializable
        {
            /// <summary>
            /// The list root must be named FN_TEMPLATE_LIST and each entry FN_TEMPLATE;
            /// LoadDescriptions rejects or skips anything else.
            /// </summary>
            public const string RESOURCES_PATH = "Assets/LogicResources/Runtime/Data/Ai";
            public const string FN_TEMPLATE_LIST = "AiTemplatesList";
            public const string FN_TEMPLATE = "AiTemplate";

            /// <summary>
            /// Each key spells its field's name, so renaming a field does not rename its key.
            /// AbilityTriggers differs from its field abilityTriggers only in the capital A.
            /// </summary>
            private const string FN_TEMPLATE_ID = "templateId";
            private const string FN_TEMPLATE_TYPE_ID = "templateType";
            private const string FN_TRIGGER_SET_ID = "triggerSetId";
            private const string FN_NAME = "name";
            private const string FN_PATRON = "patronTag";
            private const string FN_PFOLOW_RANGE = "folowRange";
            private const string FN_CAN_ATTACK = "canAttack";
            private const string FN_ATTACK_SLOT_ID = "atttackSlotId";
            
            private const string FN_AGRO_RANGE = "agroRange";
            private const string FN_AGRO_RANGE_BASE = "agroRangeBase";
            private const string FN_MOVE_RANGE = "moveRange";
            private const string FN_SOS_RANGE = "receiveSOSRange";
            private const string FN_AGRO_TIME = "agroTime";
            private const string FN_AGRO_DPS_DELAY = "agroDpsDelay";
            private const string FN_MOVE_BY_WP = "movementType";
            private const string FN_LOOPED_WP = "loopedWp";
            private const string FN_USE_TARGET_PRIORITIES = "useTargetPriorities"; 
            private const string FN_ABILITY_TRIGGERS = "AbilityTriggers";

            /// <summary>
            /// The declaration order here does not affect the binary layout; that is fixed by the
            /// order of calls in Serialize.
            /// </summary>
            public int templateId;
            public TemplateType templateType;
            public int triggerSetId;
            public string name;
            public string patronTag;
            public float folowRange;
            public bool canAttack;
            public int atttackSlotId;
            
            public float agroRange;
            public float agroRangeBase;
            public float moveRange;
            public float receiveSOSRange;
            public int agroTime;
            public int agroDpsDelay;
            public MovementType movementType;
            public bool loopedWp;
            public bool useTargetPriorities;
            /// <summary>
            /// Both collections are readonly references created once per instance. Serialize
            /// refills abilityTriggers in place rather than replacing the list.
            /// </summary>
            public readonly AiTEmplateTargetPriorities targetPriorities = new AiTEmplateTargetPriorities();
            public readonly List<AiTriggerAbilityData> abilityTriggers = new List<AiTriggerAbilityData>();

            public AiTemplateDescData()
            {
            }

            // Creates all datas from the *.xml files of a folder
            public static IEnumerable<AiTemplateDescData> CreateFromFolder(string path)
            {
                // Only *.xml files directly in path are read, not subfolders, and a missing folder
                // makes Directory.GetFiles throw. Files that fail to load are skipped after Create
                // logs them. Each file is checked for duplicate ids on its own, so the same
                // templateId in two files gives two entries. An empty folder gives an empty list,
                // never null.
                string[] files = Directory.GetFiles(path, "*.xml");
                List<AiTemplateDescData> allAgents = new List<AiTemplateDescData>();
                foreach (string filePath in files)
                {
                    IEnumerable<AiTemplateDescData> agents = AiTemplateDescData.Create(filePath);
                    if (agents != null) allAgents.AddRange(agents);
                }

                return allAgents;
            }

            // Creates template descriptions from the file specified by path
            public static IEnumerable<AiTemplateDescData> Create(string path)
            {
                var sf = new StorageFolder();
                // Returns null, not an empty sequence, when the file cannot be loaded, so callers
                // must check for null, as CreateFromFolder does.
                if (CStorageSerializer.loadFromFile(path, sf, false, false))
                {
                    return LoadDescriptions(sf);
                }
                Log.e("Can't load Ai templates descriptions, path: \"{0}\"", path);
                return null;
            }

            // Для редактора (Assets/LogicEditor/Models/LogicRuntimeDataModel.cs)
            public static IEnumerable<AiTemplateDescData> CreateFromXDoc(System.Xml.Linq.XDocument xDoc)
            {
                var sf = new StorageFolder();
                // Same flow as Create, but from an XDocument already in memory; the error log
                // formats the document itself where Create prints a path.
                if (CStorageSerializer.loadFromXDoc(xDoc, sf, false))
                {
                    return LoadDescriptions(sf);
                }
                Log.e("Can't load Ai templates descriptions, path: \"{0}\"", xDoc);
                return null;
            }

            // Общий для вышестоящих
            private static IEnumerable<AiTemplateDescData> LoadDescriptions(StorageFolder storageFolder)
            {
                // If the root folder does not have the list name, null is returned and nothing is
                // read. Child items with any other name are logged and skipped, which does not
                // stop the rest from loading.
                if (storageFolder.Name != FN_TEMPLATE_LIST)
                {
                    Log.e("Can't load Ai templates descriptions, wrong folder name : \"{0}\"", storageFolder.Name);
                    return null;
                }
                else
                {
                    var list = new Dictionary<int, AiTemplateDescData>();
                    foreach (StorageFolder item in storageFolder.Items)
                    {
                        if (item.Name != FN_TEMPLATE)
                        {
                            Log.e("Ai templates descriptions, wrong folder name : \"{0}\"", item.Name);
                        }
                        else
                        {
                            var data = new AiTemplateDescData();
                            data.Deserialize(item);
                            // The first template with a given id wins; later ones are logged with
                            // both names and dropped. Example: entries with ids 5, 7, 5 give two
                            // templates, the first 5 and the 7.
                            if (list.ContainsKey(data.templateId))
                            {
                                Log.e("Duplicate unit description Id: {0}, {1}. Conflicts with: {2}", data.templateId, data.name, list[data.templateId].name);
                            }
                            else
                            {
                                list.Add(data.templateId, data);
                            }
                        }
                    }
                    // Returns the dictionary's value collection directly. Dictionary gives no
                    // ordering guarantee, so callers should not rely on the entries coming back in
                    // file order.
                    return list.Values;
                }
            }

            /// <summary>
            /// Every field goes through Add by ref in a fixed order, and that order is the binary
            /// layout. Reordering, adding or removing an Add call changes the format. The method
            /// always returns true.
            /// </summary>
            public bool Serialize(BinarySerializer.IBinarySerializer dst)
            {
                // The enums go through int temporaries because Add takes its argument by ref. The
                // casts back below copy whatever Add left in the temporaries into movementType and
                // templateType, so values filled in by the serializer reach the fields.
                int tmp = (int)templateType;
                int tmp2 = (int)movementType;

                dst.Add(ref this.templateId);
                dst.Add(ref tmp);
                dst.Add(ref this.triggerSetId);
                dst.Add(ref this.name);
                dst.Add(ref this.patronTag); 
                dst.Add(ref this.folowRange);
                dst.Add(ref this.canAttack);
                dst.Add(ref this.atttackSlotId);

                dst.Add(ref this.agroRange); 
                dst.Add(ref this.agroRangeBase);
                dst.Add(ref this.moveRange);
                dst.Add(ref this.receiveSOSRange);
                dst.Add(ref this.agroTime);
                dst.Add(ref this.agroDpsDelay); 
                dst.Add(ref tmp2);
                dst.Add(ref this.loopedWp); 
                movementType = (MovementType)tmp2;

                templateType = (TemplateType)tmp;
                dst.Add(ref this.useTargetPriorities);
                // The priorities object serializes itself at this point in the sequence, so its
                // data sits between useTargetPriorities and the triggers.
                this.targetPriorities.Serialize(dst);
                // The list is turned into an array for Add, cleared, and refilled from the array
                // after the call. If Add replaces the array through ref, the list ends up holding
                // the new contents.
                AiTriggerAbilityData[] tmpArray = this.abilityTriggers.ToArray();
                this.abilityTriggers.Clear();
                dst.Add(ref tmpArray);
                this.abilityTriggers.AddRange(tmpArray);

                return true;
            }
        }
    } // Common class declaration end
} // Shared.Battle namespace end
