// THIS IS GENERATED CODE. DO NOT EDIT!
using System.Runtime.InteropServices;
using UnityEngine;
using Mirror;
using System;
using System.Runtime.CompilerServices;
using System.Linq.Expressions;
using Unity.Profiling;


using Mirror.Discovery;
using PaintHide.Game;
using PaintHide.Net;
using PaintHide.Paint;
using PaintHide.Bot;
namespace Mirror
{
    [StructLayout(LayoutKind.Auto, CharSet=CharSet.Auto)]
    public static class GeneratedNetworkCode
    {
        // Deserialize TimeSnapshotMessage
        public static TimeSnapshotMessage ReadTimeSnapshotMessage(NetworkReader reader)
        {
            return new TimeSnapshotMessage
            {
                scaledTime = reader.ReadDouble()
            };
        }

        // Serialize TimeSnapshotMessage
        public static void WriteTimeSnapshotMessage(NetworkWriter writer, TimeSnapshotMessage value)
        {
            writer.WriteDouble(value.scaledTime);
        }

        // Deserialize ReadyMessage
        public static ReadyMessage ReadReadyMessage(NetworkReader reader)
        {
            return new ReadyMessage
            {
            };
        }

        // Serialize ReadyMessage
        public static void WriteReadyMessage(NetworkWriter writer, ReadyMessage value)
        {
        }

        // Deserialize NotReadyMessage
        public static NotReadyMessage ReadNotReadyMessage(NetworkReader reader)
        {
            return new NotReadyMessage
            {
            };
        }

        // Serialize NotReadyMessage
        public static void WriteNotReadyMessage(NetworkWriter writer, NotReadyMessage value)
        {
        }

        // Deserialize AddPlayerMessage
        public static AddPlayerMessage ReadAddPlayerMessage(NetworkReader reader)
        {
            return new AddPlayerMessage
            {
            };
        }

        // Serialize AddPlayerMessage
        public static void WriteAddPlayerMessage(NetworkWriter writer, AddPlayerMessage value)
        {
        }

        // Deserialize SceneMessage
        public static SceneMessage ReadSceneMessage(NetworkReader reader)
        {
            return new SceneMessage
            {
                sceneName = reader.ReadString(),

                sceneOperation = ReadSceneOperation(reader),

                customHandling = reader.ReadBool()
            };
        }

        // Deserialize SceneOperation
        public static SceneOperation ReadSceneOperation(NetworkReader reader)
        {
            return (SceneOperation)reader.ReadByte();
        }

        // Serialize SceneMessage
        public static void WriteSceneMessage(NetworkWriter writer, SceneMessage value)
        {
            writer.WriteString(value.sceneName);

            WriteSceneOperation(writer, value.sceneOperation);

            writer.WriteBool(value.customHandling);
        }

        // Serialize SceneOperation
        public static void WriteSceneOperation(NetworkWriter writer, SceneOperation value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize CommandMessage
        public static CommandMessage ReadCommandMessage(NetworkReader reader)
        {
            return new CommandMessage
            {
                netId = reader.ReadVarUInt(),

                componentIndex = reader.ReadByte(),

                functionHash = reader.ReadUShort(),

                payload = reader.ReadArraySegmentAndSize()
            };
        }

        // Serialize CommandMessage
        public static void WriteCommandMessage(NetworkWriter writer, CommandMessage value)
        {
            writer.WriteVarUInt(value.netId);

            writer.WriteByte(value.componentIndex);

            writer.WriteUShort(value.functionHash);

            writer.WriteArraySegmentAndSize(value.payload);
        }

        // Deserialize RpcMessage
        public static RpcMessage ReadRpcMessage(NetworkReader reader)
        {
            return new RpcMessage
            {
                netId = reader.ReadVarUInt(),

                componentIndex = reader.ReadByte(),

                functionHash = reader.ReadUShort(),

                payload = reader.ReadArraySegmentAndSize()
            };
        }

        // Serialize RpcMessage
        public static void WriteRpcMessage(NetworkWriter writer, RpcMessage value)
        {
            writer.WriteVarUInt(value.netId);

            writer.WriteByte(value.componentIndex);

            writer.WriteUShort(value.functionHash);

            writer.WriteArraySegmentAndSize(value.payload);
        }

        // Deserialize SpawnMessage
        public static SpawnMessage ReadSpawnMessage(NetworkReader reader)
        {
            return new SpawnMessage
            {
                netId = reader.ReadVarUInt(),

                spawnFlags = ReadSpawnFlags(reader),

                sceneId = reader.ReadVarULong(),

                assetId = reader.ReadVarUInt(),

                position = reader.ReadVector3(),

                rotation = reader.ReadQuaternion(),

                scale = reader.ReadVector3(),

                payload = reader.ReadArraySegmentAndSize()
            };
        }

        // Deserialize SpawnFlags
        public static SpawnFlags ReadSpawnFlags(NetworkReader reader)
        {
            return (SpawnFlags)reader.ReadByte();
        }

        // Serialize SpawnMessage
        public static void WriteSpawnMessage(NetworkWriter writer, SpawnMessage value)
        {
            writer.WriteVarUInt(value.netId);

            WriteSpawnFlags(writer, value.spawnFlags);

            writer.WriteVarULong(value.sceneId);

            writer.WriteVarUInt(value.assetId);

            writer.WriteVector3(value.position);

            writer.WriteQuaternion(value.rotation);

            writer.WriteVector3(value.scale);

            writer.WriteArraySegmentAndSize(value.payload);
        }

        // Serialize SpawnFlags
        public static void WriteSpawnFlags(NetworkWriter writer, SpawnFlags value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize ChangeOwnerMessage
        public static ChangeOwnerMessage ReadChangeOwnerMessage(NetworkReader reader)
        {
            return new ChangeOwnerMessage
            {
                netId = reader.ReadVarUInt(),

                spawnFlags = ReadSpawnFlags(reader)
            };
        }

        // Serialize ChangeOwnerMessage
        public static void WriteChangeOwnerMessage(NetworkWriter writer, ChangeOwnerMessage value)
        {
            writer.WriteVarUInt(value.netId);

            WriteSpawnFlags(writer, value.spawnFlags);
        }

        // Deserialize ObjectSpawnStartedMessage
        public static ObjectSpawnStartedMessage ReadObjectSpawnStartedMessage(NetworkReader reader)
        {
            return new ObjectSpawnStartedMessage
            {
            };
        }

        // Serialize ObjectSpawnStartedMessage
        public static void WriteObjectSpawnStartedMessage(NetworkWriter writer, ObjectSpawnStartedMessage value)
        {
        }

        // Deserialize ObjectSpawnFinishedMessage
        public static ObjectSpawnFinishedMessage ReadObjectSpawnFinishedMessage(NetworkReader reader)
        {
            return new ObjectSpawnFinishedMessage
            {
            };
        }

        // Serialize ObjectSpawnFinishedMessage
        public static void WriteObjectSpawnFinishedMessage(NetworkWriter writer, ObjectSpawnFinishedMessage value)
        {
        }

        // Deserialize ObjectDestroyMessage
        public static ObjectDestroyMessage ReadObjectDestroyMessage(NetworkReader reader)
        {
            return new ObjectDestroyMessage
            {
                netId = reader.ReadVarUInt()
            };
        }

        // Serialize ObjectDestroyMessage
        public static void WriteObjectDestroyMessage(NetworkWriter writer, ObjectDestroyMessage value)
        {
            writer.WriteVarUInt(value.netId);
        }

        // Deserialize ObjectHideMessage
        public static ObjectHideMessage ReadObjectHideMessage(NetworkReader reader)
        {
            return new ObjectHideMessage
            {
                netId = reader.ReadVarUInt()
            };
        }

        // Serialize ObjectHideMessage
        public static void WriteObjectHideMessage(NetworkWriter writer, ObjectHideMessage value)
        {
            writer.WriteVarUInt(value.netId);
        }

        // Deserialize EntityStateMessage
        public static EntityStateMessage ReadEntityStateMessage(NetworkReader reader)
        {
            return new EntityStateMessage
            {
                netId = reader.ReadVarUInt(),

                payload = reader.ReadArraySegmentAndSize()
            };
        }

        // Serialize EntityStateMessage
        public static void WriteEntityStateMessage(NetworkWriter writer, EntityStateMessage value)
        {
            writer.WriteVarUInt(value.netId);

            writer.WriteArraySegmentAndSize(value.payload);
        }

        // Deserialize EntityStateMessageUnreliableBaseline
        public static EntityStateMessageUnreliableBaseline ReadEntityStateMessageUnreliableBaseline(NetworkReader reader)
        {
            return new EntityStateMessageUnreliableBaseline
            {
                baselineTick = reader.ReadByte(),

                netId = reader.ReadVarUInt(),

                payload = reader.ReadArraySegmentAndSize()
            };
        }

        // Serialize EntityStateMessageUnreliableBaseline
        public static void WriteEntityStateMessageUnreliableBaseline(NetworkWriter writer, EntityStateMessageUnreliableBaseline value)
        {
            writer.WriteByte(value.baselineTick);

            writer.WriteVarUInt(value.netId);

            writer.WriteArraySegmentAndSize(value.payload);
        }

        // Deserialize EntityStateMessageUnreliableDelta
        public static EntityStateMessageUnreliableDelta ReadEntityStateMessageUnreliableDelta(NetworkReader reader)
        {
            return new EntityStateMessageUnreliableDelta
            {
                baselineTick = reader.ReadByte(),

                netId = reader.ReadVarUInt(),

                payload = reader.ReadArraySegmentAndSize()
            };
        }

        // Serialize EntityStateMessageUnreliableDelta
        public static void WriteEntityStateMessageUnreliableDelta(NetworkWriter writer, EntityStateMessageUnreliableDelta value)
        {
            writer.WriteByte(value.baselineTick);

            writer.WriteVarUInt(value.netId);

            writer.WriteArraySegmentAndSize(value.payload);
        }

        // Deserialize NetworkPingMessage
        public static NetworkPingMessage ReadNetworkPingMessage(NetworkReader reader)
        {
            return new NetworkPingMessage
            {
                localTime = reader.ReadDouble(),

                predictedTimeAdjusted = reader.ReadDouble()
            };
        }

        // Serialize NetworkPingMessage
        public static void WriteNetworkPingMessage(NetworkWriter writer, NetworkPingMessage value)
        {
            writer.WriteDouble(value.localTime);

            writer.WriteDouble(value.predictedTimeAdjusted);
        }

        // Deserialize NetworkPongMessage
        public static NetworkPongMessage ReadNetworkPongMessage(NetworkReader reader)
        {
            return new NetworkPongMessage
            {
                localTime = reader.ReadDouble(),

                predictionErrorUnadjusted = reader.ReadDouble(),

                predictionErrorAdjusted = reader.ReadDouble()
            };
        }

        // Serialize NetworkPongMessage
        public static void WriteNetworkPongMessage(NetworkWriter writer, NetworkPongMessage value)
        {
            writer.WriteDouble(value.localTime);

            writer.WriteDouble(value.predictionErrorUnadjusted);

            writer.WriteDouble(value.predictionErrorAdjusted);
        }

        // Deserialize ServerRequest
        public static ServerRequest ReadServerRequest(NetworkReader reader)
        {
            return new ServerRequest
            {
            };
        }

        // Serialize ServerRequest
        public static void WriteServerRequest(NetworkWriter writer, ServerRequest value)
        {
        }

        // Deserialize ServerResponse
        public static ServerResponse ReadServerResponse(NetworkReader reader)
        {
            return new ServerResponse
            {
                uri = reader.ReadUri(),

                serverId = reader.ReadVarLong()
            };
        }

        // Serialize ServerResponse
        public static void WriteServerResponse(NetworkWriter writer, ServerResponse value)
        {
            writer.WriteUri(value.uri);

            writer.WriteVarLong(value.serverId);
        }

        // Deserialize ProfileWelcome
        public static ProfileWelcome ReadProfileWelcome(NetworkReader reader)
        {
            return new ProfileWelcome
            {
                ok = reader.ReadBool(),

                token = reader.ReadString(),

                notice = reader.ReadString(),

                daAggiornare = reader.ReadBool()
            };
        }

        // Serialize ProfileWelcome
        public static void WriteProfileWelcome(NetworkWriter writer, ProfileWelcome value)
        {
            writer.WriteBool(value.ok);

            writer.WriteString(value.token);

            writer.WriteString(value.notice);

            writer.WriteBool(value.daAggiornare);
        }

        // Deserialize ProfileSnapshot
        public static ProfileSnapshot ReadProfileSnapshot(NetworkReader reader)
        {
            return new ProfileSnapshot
            {
                guest = reader.ReadBool(),

                name = reader.ReadString(),

                coins = reader.ReadVarInt(),

                xp = reader.ReadVarInt(),

                level = reader.ReadByte(),

                matches = reader.ReadVarInt(),

                wins = reader.ReadVarInt(),

                found = reader.ReadVarInt(),

                survived = reader.ReadVarInt(),

                bestSpot = reader.ReadVarInt(),

                owned = reader.ReadVarUInt(),

                equipped = reader.ReadByte(),

                dayCoinsLeft = reader.ReadVarInt(),

                admin = reader.ReadBool(),

                videoLeft = reader.ReadByte(),

                vestiti = ReadarrayOfint(reader),

                indossati = reader.ReadBytesAndSize(),

                skin = ReadarrayOfint(reader),

                skinInUso = ReadarrayOfint(reader),

                raddoppio = reader.ReadShort(),

                raddoppiLeft = reader.ReadByte()
            };
        }

        public static int[] ReadarrayOfint(NetworkReader reader)
        {
            return reader.ReadArray<int>();
        }

        // Serialize ProfileSnapshot
        public static void WriteProfileSnapshot(NetworkWriter writer, ProfileSnapshot value)
        {
            writer.WriteBool(value.guest);

            writer.WriteString(value.name);

            writer.WriteVarInt(value.coins);

            writer.WriteVarInt(value.xp);

            writer.WriteByte(value.level);

            writer.WriteVarInt(value.matches);

            writer.WriteVarInt(value.wins);

            writer.WriteVarInt(value.found);

            writer.WriteVarInt(value.survived);

            writer.WriteVarInt(value.bestSpot);

            writer.WriteVarUInt(value.owned);

            writer.WriteByte(value.equipped);

            writer.WriteVarInt(value.dayCoinsLeft);

            writer.WriteBool(value.admin);

            writer.WriteByte(value.videoLeft);

            WritearrayOfint(writer, value.vestiti);

            writer.WriteBytesAndSize(value.indossati);

            WritearrayOfint(writer, value.skin);

            WritearrayOfint(writer, value.skinInUso);

            writer.WriteShort(value.raddoppio);

            writer.WriteByte(value.raddoppiLeft);
        }

        public static void WritearrayOfint(NetworkWriter writer, int[] value)
        {
            writer.WriteArray<int>(value);
        }

        // Deserialize RoundRewardMessage
        public static RoundRewardMessage ReadRoundRewardMessage(NetworkReader reader)
        {
            return new RoundRewardMessage
            {
                coins = reader.ReadShort(),

                participation = reader.ReadShort(),

                win = reader.ReadShort(),

                finds = reader.ReadShort(),

                survived = reader.ReadShort(),

                spot = reader.ReadShort(),

                spotPoints = reader.ReadVarInt(),

                xp = reader.ReadShort(),

                level = reader.ReadByte(),

                levelUp = reader.ReadBool(),

                capped = reader.ReadBool(),

                blocked = ReadRewardBlock(reader)
            };
        }

        // Deserialize RewardBlock
        public static RewardBlock ReadRewardBlock(NetworkReader reader)
        {
            return (RewardBlock)reader.ReadByte();
        }

        // Serialize RoundRewardMessage
        public static void WriteRoundRewardMessage(NetworkWriter writer, RoundRewardMessage value)
        {
            writer.WriteShort(value.coins);

            writer.WriteShort(value.participation);

            writer.WriteShort(value.win);

            writer.WriteShort(value.finds);

            writer.WriteShort(value.survived);

            writer.WriteShort(value.spot);

            writer.WriteVarInt(value.spotPoints);

            writer.WriteShort(value.xp);

            writer.WriteByte(value.level);

            writer.WriteBool(value.levelUp);

            writer.WriteBool(value.capped);

            WriteRewardBlock(writer, value.blocked);
        }

        // Serialize RewardBlock
        public static void WriteRewardBlock(NetworkWriter writer, RewardBlock value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize SpotPointsMessage
        public static SpotPointsMessage ReadSpotPointsMessage(NetworkReader reader)
        {
            return new SpotPointsMessage
            {
                hunter = reader.ReadString(),

                points = reader.ReadShort(),

                total = reader.ReadVarInt()
            };
        }

        // Serialize SpotPointsMessage
        public static void WriteSpotPointsMessage(NetworkWriter writer, SpotPointsMessage value)
        {
            writer.WriteString(value.hunter);

            writer.WriteShort(value.points);

            writer.WriteVarInt(value.total);
        }

        // Deserialize SpotRankingMessage
        public static SpotRankingMessage ReadSpotRankingMessage(NetworkReader reader)
        {
            return new SpotRankingMessage
            {
                netIds = ReadarrayOfuint(reader),

                points = ReadarrayOfint(reader),

                final = reader.ReadBool()
            };
        }

        public static uint[] ReadarrayOfuint(NetworkReader reader)
        {
            return reader.ReadArray<uint>();
        }

        // Serialize SpotRankingMessage
        public static void WriteSpotRankingMessage(NetworkWriter writer, SpotRankingMessage value)
        {
            WritearrayOfuint(writer, value.netIds);

            WritearrayOfint(writer, value.points);

            writer.WriteBool(value.final);
        }

        public static void WritearrayOfuint(NetworkWriter writer, uint[] value)
        {
            writer.WriteArray<uint>(value);
        }

        // Deserialize RichiestaStanze
        public static RichiestaStanze ReadRichiestaStanze(NetworkReader reader)
        {
            return new RichiestaStanze
            {
            };
        }

        // Serialize RichiestaStanze
        public static void WriteRichiestaStanze(NetworkWriter writer, RichiestaStanze value)
        {
        }

        // Deserialize ListaStanze
        public static ListaStanze ReadListaStanze(NetworkReader reader)
        {
            return new ListaStanze
            {
                giocatori = ReadarrayOfint(reader),

                libere = reader.ReadVarInt()
            };
        }

        // Serialize ListaStanze
        public static void WriteListaStanze(NetworkWriter writer, ListaStanze value)
        {
            WritearrayOfint(writer, value.giocatori);

            writer.WriteVarInt(value.libere);
        }

        // Deserialize EntraMappa
        public static EntraMappa ReadEntraMappa(NetworkReader reader)
        {
            return new EntraMappa
            {
                mappa = reader.ReadByte()
            };
        }

        // Serialize EntraMappa
        public static void WriteEntraMappa(NetworkWriter writer, EntraMappa value)
        {
            writer.WriteByte(value.mappa);
        }

        // Deserialize CreaStanzaPrivata
        public static CreaStanzaPrivata ReadCreaStanzaPrivata(NetworkReader reader)
        {
            return new CreaStanzaPrivata
            {
            };
        }

        // Serialize CreaStanzaPrivata
        public static void WriteCreaStanzaPrivata(NetworkWriter writer, CreaStanzaPrivata value)
        {
        }

        // Deserialize EntraConCodice
        public static EntraConCodice ReadEntraConCodice(NetworkReader reader)
        {
            return new EntraConCodice
            {
                codice = reader.ReadString()
            };
        }

        // Serialize EntraConCodice
        public static void WriteEntraConCodice(NetworkWriter writer, EntraConCodice value)
        {
            writer.WriteString(value.codice);
        }

        // Deserialize VaiInStanza
        public static VaiInStanza ReadVaiInStanza(NetworkReader reader)
        {
            return new VaiInStanza
            {
                nome = reader.ReadString(),

                porta = reader.ReadUShort(),

                mappa = reader.ReadByte(),

                biglietto = reader.ReadString()
            };
        }

        // Serialize VaiInStanza
        public static void WriteVaiInStanza(NetworkWriter writer, VaiInStanza value)
        {
            writer.WriteString(value.nome);

            writer.WriteUShort(value.porta);

            writer.WriteByte(value.mappa);

            writer.WriteString(value.biglietto);
        }

        // Deserialize ErroreStanza
        public static ErroreStanza ReadErroreStanza(NetworkReader reader)
        {
            return new ErroreStanza
            {
                testo = reader.ReadString()
            };
        }

        // Serialize ErroreStanza
        public static void WriteErroreStanza(NetworkWriter writer, ErroreStanza value)
        {
            writer.WriteString(value.testo);
        }

        // Deserialize TornaAllHub
        public static TornaAllHub ReadTornaAllHub(NetworkReader reader)
        {
            return new TornaAllHub
            {
            };
        }

        // Serialize TornaAllHub
        public static void WriteTornaAllHub(NetworkWriter writer, TornaAllHub value)
        {
        }

        // Deserialize ChatNascosto
        public static ChatNascosto ReadChatNascosto(NetworkReader reader)
        {
            return new ChatNascosto
            {
                nome = reader.ReadString(),

                testo = reader.ReadString()
            };
        }

        // Serialize ChatNascosto
        public static void WriteChatNascosto(NetworkWriter writer, ChatNascosto value)
        {
            writer.WriteString(value.nome);

            writer.WriteString(value.testo);
        }

        // Deserialize AvvisoServer
        public static AvvisoServer ReadAvvisoServer(NetworkReader reader)
        {
            return new AvvisoServer
            {
                testo = reader.ReadString(),

                scollegato = reader.ReadBool()
            };
        }

        // Serialize AvvisoServer
        public static void WriteAvvisoServer(NetworkWriter writer, AvvisoServer value)
        {
            writer.WriteString(value.testo);

            writer.WriteBool(value.scollegato);
        }

        // Deserialize VaiInLobby
        public static VaiInLobby ReadVaiInLobby(NetworkReader reader)
        {
            return new VaiInLobby
            {
                nome = reader.ReadString(),

                porta = reader.ReadUShort()
            };
        }

        // Serialize VaiInLobby
        public static void WriteVaiInLobby(NetworkWriter writer, VaiInLobby value)
        {
            writer.WriteString(value.nome);

            writer.WriteUShort(value.porta);
        }

        // Deserialize RichiestaMimetismo
        public static RichiestaMimetismo ReadRichiestaMimetismo(NetworkReader reader)
        {
            return new RichiestaMimetismo
            {
                richiesta = reader.ReadVarUInt(),

                bot = reader.ReadVarUInt(),

                occhio = reader.ReadVector3(),

                centro = reader.ReadVector3(),

                punti = reader.ReadShort(),

                bravura = reader.ReadByte()
            };
        }

        // Serialize RichiestaMimetismo
        public static void WriteRichiestaMimetismo(NetworkWriter writer, RichiestaMimetismo value)
        {
            writer.WriteVarUInt(value.richiesta);

            writer.WriteVarUInt(value.bot);

            writer.WriteVector3(value.occhio);

            writer.WriteVector3(value.centro);

            writer.WriteShort(value.punti);

            writer.WriteByte(value.bravura);
        }

        // Deserialize RispostaMimetismo
        public static RispostaMimetismo ReadRispostaMimetismo(NetworkReader reader)
        {
            return new RispostaMimetismo
            {
                richiesta = reader.ReadVarUInt(),

                bot = reader.ReadVarUInt(),

                pennellate = PaintStrokeSerialization.ReadPaintStrokeArray(reader)
            };
        }

        // Serialize RispostaMimetismo
        public static void WriteRispostaMimetismo(NetworkWriter writer, RispostaMimetismo value)
        {
            writer.WriteVarUInt(value.richiesta);

            writer.WriteVarUInt(value.bot);

            WritePaintStrokeArray(writer, value.pennellate);
        }

        public static void WritePaintStrokeArray(NetworkWriter writer, PaintStroke[] value)
        {
            writer.WriteArray<PaintStroke>(value);
        }

        // Serialize RoundSettings
        public static void WriteRoundSettings(NetworkWriter writer, RoundSettings value)
        {
            writer.WriteByte(value.hunters);

            writer.WriteShort(value.hideSeconds);

            writer.WriteShort(value.searchSeconds);

            writer.WriteShort(value.revealSeconds);

            writer.WriteByte(value.ammo);

            writer.WriteShort(value.whistleSeconds);

            writer.WriteByte(value.map);
        }

        // Deserialize RoundSettings
        public static RoundSettings ReadRoundSettings(NetworkReader reader)
        {
            return new RoundSettings
            {
                hunters = reader.ReadByte(),

                hideSeconds = reader.ReadShort(),

                searchSeconds = reader.ReadShort(),

                revealSeconds = reader.ReadShort(),

                ammo = reader.ReadByte(),

                whistleSeconds = reader.ReadShort(),

                map = reader.ReadByte()
            };
        }

        // Serialize PlayerRole
        public static void WritePlayerRole(NetworkWriter writer, PlayerRole value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize PlayerRole
        public static PlayerRole ReadPlayerRole(NetworkReader reader)
        {
            return (PlayerRole)reader.ReadByte();
        }

        // Serialize RoundPhase
        public static void WriteRoundPhase(NetworkWriter writer, RoundPhase value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize RoundPhase
        public static RoundPhase ReadRoundPhase(NetworkReader reader)
        {
            return (RoundPhase)reader.ReadByte();
        }

        // Serialize RoundWinner
        public static void WriteRoundWinner(NetworkWriter writer, RoundWinner value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize RoundWinner
        public static RoundWinner ReadRoundWinner(NetworkReader reader)
        {
            return (RoundWinner)reader.ReadByte();
        }

        // Serialize ModoServer
        public static void WriteModoServer(NetworkWriter writer, ModoServer value)
        {
            writer.WriteByte((byte)value);
        }

        // Deserialize ModoServer
        public static ModoServer ReadModoServer(NetworkReader reader)
        {
            return (ModoServer)reader.ReadByte();
        }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void InitReadWriters()
        {
            Writer<byte>.write = NetworkWriterExtensions.WriteByte;
            Writer<byte?>.write = NetworkWriterExtensions.WriteByteNullable;
            Writer<sbyte>.write = NetworkWriterExtensions.WriteSByte;
            Writer<sbyte?>.write = NetworkWriterExtensions.WriteSByteNullable;
            Writer<char>.write = NetworkWriterExtensions.WriteChar;
            Writer<char?>.write = NetworkWriterExtensions.WriteCharNullable;
            Writer<bool>.write = NetworkWriterExtensions.WriteBool;
            Writer<bool?>.write = NetworkWriterExtensions.WriteBoolNullable;
            Writer<short>.write = NetworkWriterExtensions.WriteShort;
            Writer<short?>.write = NetworkWriterExtensions.WriteShortNullable;
            Writer<ushort>.write = NetworkWriterExtensions.WriteUShort;
            Writer<ushort?>.write = NetworkWriterExtensions.WriteUShortNullable;
            Writer<int>.write = NetworkWriterExtensions.WriteVarInt;
            Writer<int?>.write = NetworkWriterExtensions.WriteIntNullable;
            Writer<uint>.write = NetworkWriterExtensions.WriteVarUInt;
            Writer<uint?>.write = NetworkWriterExtensions.WriteUIntNullable;
            Writer<long>.write = NetworkWriterExtensions.WriteVarLong;
            Writer<long?>.write = NetworkWriterExtensions.WriteLongNullable;
            Writer<ulong>.write = NetworkWriterExtensions.WriteVarULong;
            Writer<ulong?>.write = NetworkWriterExtensions.WriteULongNullable;
            Writer<float>.write = NetworkWriterExtensions.WriteFloat;
            Writer<float?>.write = NetworkWriterExtensions.WriteFloatNullable;
            Writer<double>.write = NetworkWriterExtensions.WriteDouble;
            Writer<double?>.write = NetworkWriterExtensions.WriteDoubleNullable;
            Writer<decimal>.write = NetworkWriterExtensions.WriteDecimal;
            Writer<decimal?>.write = NetworkWriterExtensions.WriteDecimalNullable;
            Writer<System.Half>.write = NetworkWriterExtensions.WriteHalf;
            Writer<string>.write = NetworkWriterExtensions.WriteString;
            Writer<byte[]>.write = NetworkWriterExtensions.WriteBytesAndSize;
            Writer<System.ArraySegment<byte>>.write = NetworkWriterExtensions.WriteArraySegmentAndSize;
            Writer<Vector2>.write = NetworkWriterExtensions.WriteVector2;
            Writer<Vector2?>.write = NetworkWriterExtensions.WriteVector2Nullable;
            Writer<Vector3>.write = NetworkWriterExtensions.WriteVector3;
            Writer<Vector3?>.write = NetworkWriterExtensions.WriteVector3Nullable;
            Writer<Vector4>.write = NetworkWriterExtensions.WriteVector4;
            Writer<Vector4?>.write = NetworkWriterExtensions.WriteVector4Nullable;
            Writer<Vector2Int>.write = NetworkWriterExtensions.WriteVector2Int;
            Writer<Vector2Int?>.write = NetworkWriterExtensions.WriteVector2IntNullable;
            Writer<Vector3Int>.write = NetworkWriterExtensions.WriteVector3Int;
            Writer<Vector3Int?>.write = NetworkWriterExtensions.WriteVector3IntNullable;
            Writer<Color>.write = NetworkWriterExtensions.WriteColor;
            Writer<Color?>.write = NetworkWriterExtensions.WriteColorNullable;
            Writer<Color32>.write = NetworkWriterExtensions.WriteColor32;
            Writer<Color32?>.write = NetworkWriterExtensions.WriteColor32Nullable;
            Writer<Quaternion>.write = NetworkWriterExtensions.WriteQuaternion;
            Writer<Quaternion?>.write = NetworkWriterExtensions.WriteQuaternionNullable;
            Writer<Rect>.write = NetworkWriterExtensions.WriteRect;
            Writer<Rect?>.write = NetworkWriterExtensions.WriteRectNullable;
            Writer<Plane>.write = NetworkWriterExtensions.WritePlane;
            Writer<Plane?>.write = NetworkWriterExtensions.WritePlaneNullable;
            Writer<Ray>.write = NetworkWriterExtensions.WriteRay;
            Writer<Ray?>.write = NetworkWriterExtensions.WriteRayNullable;
            Writer<LayerMask>.write = NetworkWriterExtensions.WriteLayerMask;
            Writer<LayerMask?>.write = NetworkWriterExtensions.WriteLayerMaskNullable;
            Writer<Matrix4x4>.write = NetworkWriterExtensions.WriteMatrix4x4;
            Writer<Matrix4x4?>.write = NetworkWriterExtensions.WriteMatrix4x4Nullable;
            Writer<System.Guid>.write = NetworkWriterExtensions.WriteGuid;
            Writer<System.Guid?>.write = NetworkWriterExtensions.WriteGuidNullable;
            Writer<NetworkIdentity>.write = NetworkWriterExtensions.WriteNetworkIdentity;
            Writer<NetworkBehaviour>.write = NetworkWriterExtensions.WriteNetworkBehaviour;
            Writer<Transform>.write = NetworkWriterExtensions.WriteTransform;
            Writer<GameObject>.write = NetworkWriterExtensions.WriteGameObject;
            Writer<System.Uri>.write = NetworkWriterExtensions.WriteUri;
            Writer<Texture2D>.write = NetworkWriterExtensions.WriteTexture2D;
            Writer<Sprite>.write = NetworkWriterExtensions.WriteSprite;
            Writer<System.DateTime>.write = NetworkWriterExtensions.WriteDateTime;
            Writer<System.DateTime?>.write = NetworkWriterExtensions.WriteDateTimeNullable;
            Writer<TimeSnapshotMessage>.write = WriteTimeSnapshotMessage;
            Writer<ReadyMessage>.write = WriteReadyMessage;
            Writer<NotReadyMessage>.write = WriteNotReadyMessage;
            Writer<AddPlayerMessage>.write = WriteAddPlayerMessage;
            Writer<SceneMessage>.write = WriteSceneMessage;
            Writer<SceneOperation>.write = WriteSceneOperation;
            Writer<CommandMessage>.write = WriteCommandMessage;
            Writer<RpcMessage>.write = WriteRpcMessage;
            Writer<SpawnMessage>.write = WriteSpawnMessage;
            Writer<SpawnFlags>.write = WriteSpawnFlags;
            Writer<ChangeOwnerMessage>.write = WriteChangeOwnerMessage;
            Writer<ObjectSpawnStartedMessage>.write = WriteObjectSpawnStartedMessage;
            Writer<ObjectSpawnFinishedMessage>.write = WriteObjectSpawnFinishedMessage;
            Writer<ObjectDestroyMessage>.write = WriteObjectDestroyMessage;
            Writer<ObjectHideMessage>.write = WriteObjectHideMessage;
            Writer<EntityStateMessage>.write = WriteEntityStateMessage;
            Writer<EntityStateMessageUnreliableBaseline>.write = WriteEntityStateMessageUnreliableBaseline;
            Writer<EntityStateMessageUnreliableDelta>.write = WriteEntityStateMessageUnreliableDelta;
            Writer<NetworkPingMessage>.write = WriteNetworkPingMessage;
            Writer<NetworkPongMessage>.write = WriteNetworkPongMessage;
            Writer<SyncData>.write = SyncDataReaderWriter.WriteSyncData;
            Writer<PredictedSyncData>.write = PredictedSyncDataReadWrite.WritePredictedSyncData;
            Writer<ServerRequest>.write = WriteServerRequest;
            Writer<ServerResponse>.write = WriteServerResponse;
            Writer<PosaClone>.write = PaintHide.Net.CloniSerializzazione.WritePosaClone;
            Writer<DatiClone>.write = PaintHide.Net.CloniSerializzazione.WriteDatiClone;
            Writer<PaintStroke>.write = PaintHide.Net.PaintStrokeSerialization.WritePaintStroke;
            Writer<ProfileHello>.write = PaintHide.Net.ProfileHelloSerialization.WriteProfileHello;
            Writer<ProfileWelcome>.write = WriteProfileWelcome;
            Writer<ProfileSnapshot>.write = WriteProfileSnapshot;
            Writer<int[]>.write = WritearrayOfint;
            Writer<RoundRewardMessage>.write = WriteRoundRewardMessage;
            Writer<RewardBlock>.write = WriteRewardBlock;
            Writer<SpotPointsMessage>.write = WriteSpotPointsMessage;
            Writer<SpotRankingMessage>.write = WriteSpotRankingMessage;
            Writer<uint[]>.write = WritearrayOfuint;
            Writer<RichiestaStanze>.write = WriteRichiestaStanze;
            Writer<ListaStanze>.write = WriteListaStanze;
            Writer<EntraMappa>.write = WriteEntraMappa;
            Writer<CreaStanzaPrivata>.write = WriteCreaStanzaPrivata;
            Writer<EntraConCodice>.write = WriteEntraConCodice;
            Writer<VaiInStanza>.write = WriteVaiInStanza;
            Writer<ErroreStanza>.write = WriteErroreStanza;
            Writer<TornaAllHub>.write = WriteTornaAllHub;
            Writer<ChatNascosto>.write = WriteChatNascosto;
            Writer<AvvisoServer>.write = WriteAvvisoServer;
            Writer<VaiInLobby>.write = WriteVaiInLobby;
            Writer<RichiestaMimetismo>.write = WriteRichiestaMimetismo;
            Writer<RispostaMimetismo>.write = WriteRispostaMimetismo;
            Writer<PaintStroke[]>.write = WritePaintStrokeArray;
            Writer<RoundSettings>.write = WriteRoundSettings;
            Writer<PlayerRole>.write = WritePlayerRole;
            Writer<RoundPhase>.write = WriteRoundPhase;
            Writer<RoundWinner>.write = WriteRoundWinner;
            Writer<ModoServer>.write = WriteModoServer;
            Reader<byte>.read = NetworkReaderExtensions.ReadByte;
            Reader<byte?>.read = NetworkReaderExtensions.ReadByteNullable;
            Reader<sbyte>.read = NetworkReaderExtensions.ReadSByte;
            Reader<sbyte?>.read = NetworkReaderExtensions.ReadSByteNullable;
            Reader<char>.read = NetworkReaderExtensions.ReadChar;
            Reader<char?>.read = NetworkReaderExtensions.ReadCharNullable;
            Reader<bool>.read = NetworkReaderExtensions.ReadBool;
            Reader<bool?>.read = NetworkReaderExtensions.ReadBoolNullable;
            Reader<short>.read = NetworkReaderExtensions.ReadShort;
            Reader<short?>.read = NetworkReaderExtensions.ReadShortNullable;
            Reader<ushort>.read = NetworkReaderExtensions.ReadUShort;
            Reader<ushort?>.read = NetworkReaderExtensions.ReadUShortNullable;
            Reader<int>.read = NetworkReaderExtensions.ReadVarInt;
            Reader<int?>.read = NetworkReaderExtensions.ReadIntNullable;
            Reader<uint>.read = NetworkReaderExtensions.ReadVarUInt;
            Reader<uint?>.read = NetworkReaderExtensions.ReadUIntNullable;
            Reader<long>.read = NetworkReaderExtensions.ReadVarLong;
            Reader<long?>.read = NetworkReaderExtensions.ReadLongNullable;
            Reader<ulong>.read = NetworkReaderExtensions.ReadVarULong;
            Reader<ulong?>.read = NetworkReaderExtensions.ReadULongNullable;
            Reader<float>.read = NetworkReaderExtensions.ReadFloat;
            Reader<float?>.read = NetworkReaderExtensions.ReadFloatNullable;
            Reader<double>.read = NetworkReaderExtensions.ReadDouble;
            Reader<double?>.read = NetworkReaderExtensions.ReadDoubleNullable;
            Reader<decimal>.read = NetworkReaderExtensions.ReadDecimal;
            Reader<decimal?>.read = NetworkReaderExtensions.ReadDecimalNullable;
            Reader<System.Half>.read = NetworkReaderExtensions.ReadHalf;
            Reader<string>.read = NetworkReaderExtensions.ReadString;
            Reader<byte[]>.read = NetworkReaderExtensions.ReadBytesAndSize;
            Reader<System.ArraySegment<byte>>.read = NetworkReaderExtensions.ReadArraySegmentAndSize;
            Reader<Vector2>.read = NetworkReaderExtensions.ReadVector2;
            Reader<Vector2?>.read = NetworkReaderExtensions.ReadVector2Nullable;
            Reader<Vector3>.read = NetworkReaderExtensions.ReadVector3;
            Reader<Vector3?>.read = NetworkReaderExtensions.ReadVector3Nullable;
            Reader<Vector4>.read = NetworkReaderExtensions.ReadVector4;
            Reader<Vector4?>.read = NetworkReaderExtensions.ReadVector4Nullable;
            Reader<Vector2Int>.read = NetworkReaderExtensions.ReadVector2Int;
            Reader<Vector2Int?>.read = NetworkReaderExtensions.ReadVector2IntNullable;
            Reader<Vector3Int>.read = NetworkReaderExtensions.ReadVector3Int;
            Reader<Vector3Int?>.read = NetworkReaderExtensions.ReadVector3IntNullable;
            Reader<Color>.read = NetworkReaderExtensions.ReadColor;
            Reader<Color?>.read = NetworkReaderExtensions.ReadColorNullable;
            Reader<Color32>.read = NetworkReaderExtensions.ReadColor32;
            Reader<Color32?>.read = NetworkReaderExtensions.ReadColor32Nullable;
            Reader<Quaternion>.read = NetworkReaderExtensions.ReadQuaternion;
            Reader<Quaternion?>.read = NetworkReaderExtensions.ReadQuaternionNullable;
            Reader<Rect>.read = NetworkReaderExtensions.ReadRect;
            Reader<Rect?>.read = NetworkReaderExtensions.ReadRectNullable;
            Reader<Plane>.read = NetworkReaderExtensions.ReadPlane;
            Reader<Plane?>.read = NetworkReaderExtensions.ReadPlaneNullable;
            Reader<Ray>.read = NetworkReaderExtensions.ReadRay;
            Reader<Ray?>.read = NetworkReaderExtensions.ReadRayNullable;
            Reader<LayerMask>.read = NetworkReaderExtensions.ReadLayerMask;
            Reader<LayerMask?>.read = NetworkReaderExtensions.ReadLayerMaskNullable;
            Reader<Matrix4x4>.read = NetworkReaderExtensions.ReadMatrix4x4;
            Reader<Matrix4x4?>.read = NetworkReaderExtensions.ReadMatrix4x4Nullable;
            Reader<System.Guid>.read = NetworkReaderExtensions.ReadGuid;
            Reader<System.Guid?>.read = NetworkReaderExtensions.ReadGuidNullable;
            Reader<NetworkIdentity>.read = NetworkReaderExtensions.ReadNetworkIdentity;
            Reader<NetworkBehaviour>.read = NetworkReaderExtensions.ReadNetworkBehaviour;
            Reader<NetworkBehaviourSyncVar>.read = NetworkReaderExtensions.ReadNetworkBehaviourSyncVar;
            Reader<Transform>.read = NetworkReaderExtensions.ReadTransform;
            Reader<GameObject>.read = NetworkReaderExtensions.ReadGameObject;
            Reader<System.Uri>.read = NetworkReaderExtensions.ReadUri;
            Reader<Texture2D>.read = NetworkReaderExtensions.ReadTexture2D;
            Reader<Sprite>.read = NetworkReaderExtensions.ReadSprite;
            Reader<System.DateTime>.read = NetworkReaderExtensions.ReadDateTime;
            Reader<System.DateTime?>.read = NetworkReaderExtensions.ReadDateTimeNullable;
            Reader<TimeSnapshotMessage>.read = ReadTimeSnapshotMessage;
            Reader<ReadyMessage>.read = ReadReadyMessage;
            Reader<NotReadyMessage>.read = ReadNotReadyMessage;
            Reader<AddPlayerMessage>.read = ReadAddPlayerMessage;
            Reader<SceneMessage>.read = ReadSceneMessage;
            Reader<SceneOperation>.read = ReadSceneOperation;
            Reader<CommandMessage>.read = ReadCommandMessage;
            Reader<RpcMessage>.read = ReadRpcMessage;
            Reader<SpawnMessage>.read = ReadSpawnMessage;
            Reader<SpawnFlags>.read = ReadSpawnFlags;
            Reader<ChangeOwnerMessage>.read = ReadChangeOwnerMessage;
            Reader<ObjectSpawnStartedMessage>.read = ReadObjectSpawnStartedMessage;
            Reader<ObjectSpawnFinishedMessage>.read = ReadObjectSpawnFinishedMessage;
            Reader<ObjectDestroyMessage>.read = ReadObjectDestroyMessage;
            Reader<ObjectHideMessage>.read = ReadObjectHideMessage;
            Reader<EntityStateMessage>.read = ReadEntityStateMessage;
            Reader<EntityStateMessageUnreliableBaseline>.read = ReadEntityStateMessageUnreliableBaseline;
            Reader<EntityStateMessageUnreliableDelta>.read = ReadEntityStateMessageUnreliableDelta;
            Reader<NetworkPingMessage>.read = ReadNetworkPingMessage;
            Reader<NetworkPongMessage>.read = ReadNetworkPongMessage;
            Reader<SyncData>.read = SyncDataReaderWriter.ReadSyncData;
            Reader<PredictedSyncData>.read = PredictedSyncDataReadWrite.ReadPredictedSyncData;
            Reader<ServerRequest>.read = ReadServerRequest;
            Reader<ServerResponse>.read = ReadServerResponse;
            Reader<PosaClone>.read = PaintHide.Net.CloniSerializzazione.ReadPosaClone;
            Reader<DatiClone>.read = PaintHide.Net.CloniSerializzazione.ReadDatiClone;
            Reader<PaintStroke[]>.read = PaintHide.Net.PaintStrokeSerialization.ReadPaintStrokeArray;
            Reader<PaintStroke>.read = PaintHide.Net.PaintStrokeSerialization.ReadPaintStroke;
            Reader<ProfileHello>.read = PaintHide.Net.ProfileHelloSerialization.ReadProfileHello;
            Reader<ProfileWelcome>.read = ReadProfileWelcome;
            Reader<ProfileSnapshot>.read = ReadProfileSnapshot;
            Reader<int[]>.read = ReadarrayOfint;
            Reader<RoundRewardMessage>.read = ReadRoundRewardMessage;
            Reader<RewardBlock>.read = ReadRewardBlock;
            Reader<SpotPointsMessage>.read = ReadSpotPointsMessage;
            Reader<SpotRankingMessage>.read = ReadSpotRankingMessage;
            Reader<uint[]>.read = ReadarrayOfuint;
            Reader<RichiestaStanze>.read = ReadRichiestaStanze;
            Reader<ListaStanze>.read = ReadListaStanze;
            Reader<EntraMappa>.read = ReadEntraMappa;
            Reader<CreaStanzaPrivata>.read = ReadCreaStanzaPrivata;
            Reader<EntraConCodice>.read = ReadEntraConCodice;
            Reader<VaiInStanza>.read = ReadVaiInStanza;
            Reader<ErroreStanza>.read = ReadErroreStanza;
            Reader<TornaAllHub>.read = ReadTornaAllHub;
            Reader<ChatNascosto>.read = ReadChatNascosto;
            Reader<AvvisoServer>.read = ReadAvvisoServer;
            Reader<VaiInLobby>.read = ReadVaiInLobby;
            Reader<RichiestaMimetismo>.read = ReadRichiestaMimetismo;
            Reader<RispostaMimetismo>.read = ReadRispostaMimetismo;
            Reader<RoundSettings>.read = ReadRoundSettings;
            Reader<PlayerRole>.read = ReadPlayerRole;
            Reader<RoundPhase>.read = ReadRoundPhase;
            Reader<RoundWinner>.read = ReadRoundWinner;
            Reader<ModoServer>.read = ReadModoServer;
        }
    }
}
