CREATE TABLE classes(id INTEGER PRIMARY KEY, name TEXT NOT NULL, hours INTEGER NOT NULL, startDate TEXT NOT NULL);
CREATE TABLE procedures(name TEXT PRIMARY KEY, body TEXT NOT NULL);
INSERT INTO procedures(name, body) VALUES
('addClass', 'INSERT INTO classes(name, hours, startDate) VALUES (@name, @hours, @startDate)'),
('listClasses', 'SELECT id, name, hours, startDate FROM classes ORDER BY id'),
('countClasses', 'SELECT COUNT(*) FROM classes'),
('getClassName', 'SELECT name FROM classes WHERE id = @id'),
('getClassStart', 'SELECT startDate FROM classes WHERE id = @id'),
('setClassHours', 'UPDATE classes SET hours = @hours WHERE name = @name'),
('deleteClass', 'DELETE FROM classes WHERE name = @name');
