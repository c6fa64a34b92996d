// Stand-in for the Work Bot app that the launcher starts: appends the links it was given, one line
// per start, to launch.log in the install folder.
require('fs').appendFileSync(require('path').join(__dirname, 'launch.log'), process.argv.slice(2).join(' ') + '\n');
