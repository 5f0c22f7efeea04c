'use strict';
// Decompresses replay chunks with the downloaded decoder package (its index.js is argv[2]); run by
// ReplayAnalyzer.DownloadedDecoder. Standard input carries frames of an 8-byte header (uint32 LE
// compressed size, uint32 LE decompressed size) and the compressed bytes; each is answered on
// standard output with exactly the decompressed bytes. It ends when standard input closes.
const decoder = require(process.argv[2]);

let pending = Buffer.alloc(0);
let work = Promise.resolve();

function fail(error) {
  console.error(error);
  process.exit(1);
}

function write(data) {
  return new Promise((resolve, reject) => process.stdout.write(data, (error) => (error ? reject(error) : resolve())));
}

async function decodeFrames() {
  while (pending.length >= 8) {
    const compressedSize = pending.readUInt32LE(0);
    const rawSize = pending.readUInt32LE(4);
    if (pending.length < 8 + compressedSize) return;
    const compressed = pending.subarray(8, 8 + compressedSize);
    pending = pending.subarray(8 + compressedSize);
    const raw = await decoder.decompressUnsafe(compressed, rawSize);
    if (raw.length !== rawSize) throw new Error(`Decoded ${raw.length} bytes where ${rawSize} were expected.`);
    // The package reuses its output buffer on the next call, so the bytes are copied first.
    await write(Buffer.from(raw));
  }
}

process.stdin.on('data', (data) => {
  pending = Buffer.concat([pending, data]);
  work = work.then(decodeFrames).catch(fail);
});
process.stdin.on('end', () => {
  work.then(() => {
    if (pending.length !== 0) fail(new Error('The input ended inside a frame.'));
  });
});
