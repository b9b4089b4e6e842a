// Asks the music site, from the page's origin with the page's sign-in, for the next tracks of the
// user's personal radio, leaving out the IDs of the last accepted batch.
var previous = [];

async function station() {
    const response = await fetch('/api/radio/tracks?exclude=' + encodeURIComponent(previous.join(',')), { credentials: 'include' });
    // The site answers 401 or 403 when the user is not signed in.
    if (response.status === 401 || response.status === 403) return { error: 'auth' };
    const reply = await response.json();
    const ids = reply.tracks.map(track => String(track.id)).filter(id => previous.indexOf(id) < 0);
    return { ids: ids.slice(0, 12) };
}
