'use strict';
// The counting and status rules of analyze.cjs, on data shaped as the parser leaves it.
const test = require('node:test');
const assert = require('node:assert');
const { countChests } = require('../../engine/parser/analyze.cjs');

// Player states 10 (the recorder), 11 (a teammate) and 12 (an opponent), whose pawns are 20-22.
const match = (chests, changes = {}) => ({
  branch: '++Fortnite+Release-43.10-CL-4711',
  isLive: false,
  guid: '00112233445566778899AABBCCDDEEFF',
  lengthInMs: 1_200_000,
  playlist: '/Game/Athena/Playlists/Playlist_DefaultSquad.Playlist_DefaultSquad',
  recorder: 10,
  players: { 10: { TeamIndex: 3 }, 11: { TeamIndex: 3 }, 12: { TeamIndex: 4 } },
  pawns: { 20: 10, 21: 11, 22: 12 },
  chests,
  ...changes,
});

test('counts the owner\'s openings, teammates\' openings and unsearched destroyed chests', () => {
  const chests = [
    { bAlreadySearched: true, SearchingPawn: 20 },
    { bAlreadySearched: true, SearchingPawn: 20, destroyed: true },
    { bAlreadySearched: true, SearchingPawn: 21 },
    { bAlreadySearched: true, SearchingPawn: 22 },
    { bAlreadySearched: true },
    { bAlreadySearched: false },
    { destroyed: true },
    { bAlreadySearched: false, SearchingPawn: 20, destroyed: true },
    { bAlreadySearched: false, SearchingPawn: 22, destroyed: true },
  ];
  assert.deepStrictEqual(countChests(match(chests)), {
    status: 'complete',
    replayKey: '00112233445566778899aabbccddeeff',
    release: '43.10',
    durationMs: 1_200_000,
    opened: 2,
    destroyed: 2,
    teammateOpened: 1,
  });
});

test('a recorder without a team has no teammates', () => {
  const result = countChests(match([{ bAlreadySearched: true, SearchingPawn: 21 }],
    { players: { 10: {}, 11: {} } }));
  assert.strictEqual(result.teammateOpened, 0);
});

test('Battle Royale playlists, zero build and ranked included, are counted', () => {
  for (const playlist of ['Playlist_DefaultSolo', 'Playlist_DefaultDuo', 'Playlist_Trios', 'Playlist_NoBuildBR_Squad',
    'Playlist_ShowdownAlt_Solo', 'Playlist_ShowdownAlt_NoBuild_Duos']) {
    assert.strictEqual(countChests(match([], { playlist })).status, 'complete', playlist);
  }
});

test('each status that stops the count', () => {
  const cases = [
    [{ branch: '++Fortnite+Release-42.00-CL-1' }, { status: 'unsupported', release: '42.00' }],
    [{ branch: '++Fortnite+Main' }, { status: 'unsupported', release: null }],
    [{ isLive: true }, { status: 'recording', release: '43.10' }],
    [{ playlist: undefined }, { status: 'modeUnknown', release: '43.10' }],
    [{ playlist: 'Playlist_Creative_PlayOnly' }, { status: 'excludedMode', release: '43.10' }],
    [{ recorder: undefined }, { status: 'ownerUnknown', release: '43.10' }],
    [{ recorder: 99 }, { status: 'ownerUnknown', release: '43.10' }],
  ];
  for (const [changes, expected] of cases) {
    assert.deepStrictEqual(countChests(match([], changes)), expected, JSON.stringify(changes));
  }
});
