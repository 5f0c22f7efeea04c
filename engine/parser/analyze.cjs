'use strict';
// Reads one replay (argv[2]) with fortnite-replay-parser and counts the chests its recorder opened
// and destroyed. Run by ReplayAnalyzer.StartParser under node's permission model, in an empty
// environment. Standard output carries only frames of an 8-byte header (uint32 LE compressed
// size, uint32 LE decompressed size) and data: each compressed chunk goes to the host, which
// answers on standard input with exactly the decompressed size; the last frame has compressed
// size 0 and the JSON result, whose length is the second number.
const fs = require('fs');

const SUPPORTED_RELEASES = ['43.00', '43.10', '43.11'];
// Battle Royale: solo, duos, trios and squads, with their zero-build and ranked variants.
const BATTLE_ROYALE_PLAYLISTS = [
  /^Playlist_Default(Solo|Duo|Squad)$/i,
  /^Playlist_Trios$/i,
  /^Playlist_NoBuildBR_(Solo|Duos?|Trios?|Squads?)$/i,
  /^Playlist_ShowdownAlt_(NoBuild_)?(Solo|Duos?|Trios?|Squads?)$/i,
];

/** `major.minor` from a branch such as `++Fortnite+Release-43.10`; null when there is none. */
function releaseOf(branch) {
  const match = /\+\+Fortnite\+Release-(\d+)\.(\d+)/.exec(branch || '');
  return match ? `${match[1]}.${match[2]}` : null;
}

/** The playlist's own name from a path such as `/Game/Athena/Playlists/Playlist_DefaultSolo.Playlist_DefaultSolo`. */
function isBattleRoyale(playlist) {
  const name = playlist.split('/').pop().split('.')[0];
  return BATTLE_ROYALE_PLAYLISTS.some((pattern) => pattern.test(name));
}

/** The status a replay gets before its data is read: unsupported, recording, or null to go on. */
function headerStatus({ branch, isLive }) {
  const release = releaseOf(branch);
  if (!SUPPORTED_RELEASES.includes(release)) return { status: 'unsupported', release };
  if (isLive) return { status: 'recording', release };
  return null;
}

/**
 * Counts one parsed replay. `players` maps a player state's actor id to its state (TeamIndex),
 * `pawns` a pawn's actor id to its player state's actor id, `recorder` is the game state's
 * RecorderPlayerState, and each chest carries bAlreadySearched, SearchingPawn and destroyed.
 */
function countChests({ branch, isLive, guid, lengthInMs, playlist, recorder, players, pawns, chests }) {
  const early = headerStatus({ branch, isLive });
  if (early) return early;
  const release = releaseOf(branch);
  if (!playlist) return { status: 'modeUnknown', release };
  if (!isBattleRoyale(playlist)) return { status: 'excludedMode', release };
  const owner = recorder ? players[recorder] : undefined;
  if (!owner) return { status: 'ownerUnknown', release };
  let opened = 0;
  let destroyed = 0;
  let teammateOpened = 0;
  for (const chest of chests) {
    const searcher = chest.SearchingPawn ? pawns[chest.SearchingPawn] : undefined;
    if (chest.bAlreadySearched) {
      if (searcher === recorder) opened += 1;
      else if (searcher !== undefined && owner.TeamIndex !== undefined
        && players[searcher]?.TeamIndex === owner.TeamIndex) teammateOpened += 1;
    } else if (chest.destroyed && (searcher === undefined || searcher === recorder)) {
      destroyed += 1;
    }
  }
  return {
    status: 'complete', replayKey: guid.toLowerCase(), release, durationMs: lengthInMs, opened, destroyed, teammateOpened,
  };
}

/** Writes one frame to standard output. */
function writeFrame(first, second, data) {
  const header = Buffer.alloc(8);
  header.writeUInt32LE(first, 0);
  header.writeUInt32LE(second, 4);
  for (const part of [header, data]) {
    for (let done = 0; done < part.length;) done += fs.writeSync(1, part, done);
  }
}

/** Stands in for the ooz-wasm module the parser asks for: the host decompresses each chunk. */
const hostDecoder = {
  decompressUnsafe(data, rawSize) {
    writeFrame(data.length, rawSize, Buffer.from(data.buffer, data.byteOffset, data.length));
    const raw = Buffer.alloc(rawSize);
    for (let done = 0; done < rawSize;) {
      let count;
      try {
        count = fs.readSync(0, raw, done, rawSize - done, null);
      } catch (error) {
        if (error.code === 'EAGAIN') continue;
        throw error;
      }
      if (count === 0) throw new Error('The decoder closed before the chunk was complete.');
      done += count;
    }
    return Promise.resolve(raw);
  },
};

async function analyze(buffer) {
  const Module = require('module');
  const load = Module._load;
  Module._load = function loadWithHostDecoder(request, ...rest) {
    return request === 'ooz-wasm' ? hostDecoder : load.call(this, request, ...rest);
  };
  const parse = require('fortnite-replay-parser');
  const defaultHandlers = require('fortnite-replay-parser/export/handleEventEmitter');
  const { header, info } = await parse(buffer, { parsePackets: false, parseEvents: false });
  const early = headerStatus({ branch: header.Branch, isLive: info.IsLive });
  if (early) return early;

  // The parser's own exports, with the two properties it leaves out: the game state's recorder and
  // each player's team.
  const withProperty = (name, property) => {
    const group = structuredClone(require(`fortnite-replay-parser/NetFieldExports/${name}.json`));
    group.properties[property.name] = property;
    return group;
  };
  const customNetFieldExports = [
    withProperty('GameState', { name: 'RecorderPlayerState', type: 'uint', parseFunction: 'readIntPacked', parseType: 'default' }),
    withProperty('FortPlayerState', { name: 'TeamIndex', type: 'int', parseFunction: 'readByte', parseType: 'default' }),
  ];
  const players = {};
  const pawns = {};
  let states = { chests: {} };
  const handleEventEmitter = (emitters) => {
    defaultHandlers(emitters);
    emitters.propertyExportEmitter.on('FortniteGame.FortPlayerStateAthena', ({ chIndex, globalData }) => {
      const player = globalData.states.players[chIndex];
      if (player) players[globalData.channelToActor[chIndex]] = player;
    });
    emitters.propertyExportEmitter.on('PlayerPawn_Athena.PlayerPawn_Athena_C', ({ chIndex, data, globalData }) => {
      if (data.PlayerState) pawns[globalData.channelToActor[chIndex]] = data.PlayerState;
    });
    emitters.propertyExportEmitter.on('Chests', (event) => { states = event.states; });
    emitters.actorDespawnEmitter.on('Tiered_Chest_Athena.Tiered_Chest_Athena_C', (event) => { states = event.states; });
  };
  const replay = await parse(buffer, { parseLevel: 2, customNetFieldExports, handleEventEmitter });
  return countChests({
    branch: header.Branch,
    isLive: info.IsLive,
    guid: header.Guid,
    lengthInMs: info.LengthInMs,
    playlist: replay.gameData?.playlistInfo,
    recorder: replay.gameData?.gameState?.RecorderPlayerState,
    players,
    pawns,
    chests: Object.values(states.chests),
  });
}

async function main() {
  // The parser logs to the console; only frames may reach standard output.
  console.log = console.info = console.warn = console.error;
  let result;
  try {
    result = await analyze(fs.readFileSync(process.argv[2]));
  } catch (error) {
    console.error(error);
    result = { status: 'unreadable' };
  }
  const json = Buffer.from(JSON.stringify(result));
  writeFrame(0, json.length, json);
}

if (require.main === module) main();

module.exports = { countChests };
