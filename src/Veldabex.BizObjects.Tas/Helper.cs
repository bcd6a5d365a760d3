/*
 * Assembles a complete example mapping question in memory from content fixed in the code: a German
 * and English title, four embedded JPEG images marked as targets, and two text labels that are not
 * targets and have Count set to 4. Each element is created with its static New factory and filled
 * in. The title and answer parts are added to the QuestionPartMapping, and each part gets absolute
 * pixel coordinates on an 800 by 600 canvas. The expected pairings are recorded last as four
 * AnswerMappingSpecification entries. Each entry pairs a label's Id with an image's Id, so every
 * part must exist before the specifications are built.
 */
using Veldabex.BizObjects;

namespace Veldabex.BizObjects.Tas
{
    public partial class Helper
    {
        /// <summary>
        /// Build a simple example mapping question
        /// - paragraph (title) in German and English
        /// - four images — single answer parts with absolute layout positions
        /// - two grouped answer parts (SPD and CDU/CSU) — answer parts that accept multiple answers (Count)
        /// - an absolute layout is provided for each answer part
        /// Returns a QuestionPartMapping instance.
        /// </summary>
        public static Veldabex.BizObjects.Tas.Questions.QuestionPartMapping BasicMappingQuestion()
        {
            // Every later step hangs its content off this one object. It is the value returned at
            // the end.
            var qpm = Veldabex.BizObjects.Tas.Questions.QuestionPartMapping.New();
            // The canvas size is given as strings with a px unit, not numbers. Every absolute
            // position below uses the same kind of px string and lies inside this area. The
            // right-most image ends at 400 + 65 = 465px, and the right-most label ends at 350 + 80
            // = 430px.
            qpm.LayoutWidth = "800px";
            qpm.LayoutHeight = "600px";
            // Paragraph with English translation (German first)
            var ger = Veldabex.BizObjects.Tas.Questions.MultilingualText.New("Ordnen Sie die Fraktionen den Ministern zu!", 1031);
            // 1031 and 1033 are the Windows locale identifiers for German (Germany) and English
            // (United States). The German text passed to New and this English text are two
            // translations held by one element.
            ger.AddText("Map the political fractions to the ministers!", 1033);
            // The title is added as a text element of the question itself, not as an answer part.
            // It plays no role in the specifications at the end.
            qpm.AddMultilingualText(ger);

            // Set absolute layout for paragraph so it doesn't interfere with answer grid
            ger.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            // A position of 20px from the top and left keeps the title well above the image row,
            // which starts at 150px.
            ger.LayoutAbsoluteTop = "20px";
            ger.LayoutAbsoluteLeft = "20px";

            // Answer part 1: image (first)
            var bin1 = Veldabex.BizObjects.Tas.Questions.MultilingualBinary.New(
                Veldabex.BizObjects.Tas.Questions.Binary.New(
                    @"/9j/4AAQSkZJRgABAQEAYABgAAD/4QAWRXhpZgAASUkqAAgAAAAAAAAAAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCAA8AEEDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwDoBf29thp58E9EzV601qymkVBdKpI+6T3rlH0NplaS9m2gEFm5XaPfPb8aq3Vrok0Ki1k1Cd1GPNtoPkz/ALzEKfqCa8yMW9j3XJx3PS0UE7g5K9iDxUyugHDZbvXkWn6jeafLmC61BoB1V1EgH/fJJFdxo2rNeqsgIkRztEi8jPp6g/Wq2KjKM9zpDsY5Lnj3qCeZUJCthsY5qC5Y29s824Hjt/SvPtR8S6rf31xHo6ofKBMkrsiogBxyzkD8OtVFyk7BJwgdvcXUUUeZrgIMdz1rFup4b2FhBMWYfdw2DXK2Wmavdobq51SwnJ/hjut/P1UYqC5nOkSJNeyGFlcMWDB0PPODxj6HFOxzyqXj5Fr+077+69FUP7cuf+gLd0VucGhtXPheeDWYoUZJ9tsxUyIQDlj1GSDjPf2qC98Ei9njmu9RdJlXb5jPknJ7DPB59K7K6haK5gurdS8iZV06GRG6gA9wQpA780+KZLk74/LcE8hCM59x1Fcact0eu6Udmjh59Dtori2MMcsItoxGsiDDPjjJ96yrHxDNeeJBp2lTm1meURS3BiDh8Andt9QRjPpXoGpTQW8AFxJEkrdELZdvZV61zfh3wwmkgXEobfkrErjEgBPJYf3vY1pGS1ciZwbklEseJ5PElp4XuNQn8RLKsO0CKOwSLksF5PPQZNY91o2n38Efkw3E1q8QAAGOOPmGR944ya72/ggutJaCVA8cxKSqRwy+n171zmm+VpgGnXhZBASIbnkq6/3i38LeuePSmp6eZM6KjLyOei8FadawS/Zp7iOaXadzDa6EHopAAGasro1zLo90+ovvmgXZEc8uT0Y+54FdOby0iwpvFnc8KkR8xm/AUhhuZp0muovIhQ74omPzOwHDP/dA7L1z70NuWrF7KNtB/wDwj8P/ADyT86Kb50n+3RW5xWOpXy5DtAIVuhIzTZtM02dd89rDOR03qDSQTgHaveprmXbbklj6Y75rljKy0PXZzuoC3tI2isLWG2DnazRRBT+YqGO0CuPKuEk5+ZFbJH1qze7inlx/6znew6E/Ssm30uYymdYyrschlG0/oKm1x80VsdNeRbNK+YhZCQSKyY0C3AUBJo8/P6A0s9pc3luyXU7GNjhk6H6ZHapofKtLdIIoVjROgA6VTTsHOk9TThWONSI41U4zlRis7UCvDBcnr1q75xFuGLAHHJHesLUJ1+Y7uACSaq90TUklFmJ/aNFc15lFdB4tz2BVMFwFKjnvU15PHb2vmyAnbk7QeT/+ukvGIkU9T70syBkTOem78a89Ox7S10Zwt74j1q3mkVtGMS43I+/zckHoRxinp4i1qRleGEyLuxsa3KjH4GupZVYncoO48571FLbwRlGWCMEAH7o9auM0+hrGMV1Zzl94m1q02MukmaLaMsiFB+OTUdl4iu7siSTSLiKIuFd9wIGe5HU1ryTGZVjaOMKzHICCrEUEcULqq8Ad6tszqWaHzOkVsSDkEZA9K53Vma20x2c/vJjgAe//ANatXUGO6FOisRkVzXiCZ2uooyflAzj3pROPET5YmTRTaK6zyuY//9k=",
                "steinmeier.jpg",
                "image/jpg"
                ), 1031);

            // All four image parts are built the same way: a new AnswerPartMapping gets one
            // MultilingualBinary and no text, so the picture is its only content here.
            var answer1 = Veldabex.BizObjects.Tas.Questions.AnswerPartMapping.New();
            // Target is true for all four image parts and false for both label parts. This splits
            // the six parts into the two sides that the specifications connect.
            answer1.Target = true; // targets only the image
            // The binary is registered under locale 1031 only. Unlike the title, no English
            // variant is added for any image.
            answer1.AddMultilingualBinary(bin1);

            // Answer part 2: image (second)
            var bin2 = Veldabex.BizObjects.Tas.Questions.MultilingualBinary.New(
                Veldabex.BizObjects.Tas.Questions.Binary.New(
                    @"/9j/4AAQSkZJRgABAQEAYABgAAD/4QAWRXhpZgAASUkqAAgAAAAAAAAAAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCABBAEEDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwCTQomgtmaWRzz/AHzWwL0+YiIxwPU1z9u5WPawxz0q9CS5Azhl9v514bbPfionX2d8GHzH5j0q+srZ6dPeuYtGfu4Urgkgd62oHz8xy2eapXuU0jR87B+7nPvVlZw64HUcnaMgfjWbkSHbvIT+6vc+9WvPS1hSNVG8DOBjC/WtoyOerES/t3fyru2f/SIjuVTyG/yKdBLHJOJAXWK4+ZlI5Ru4qnZ62t1cOJPlYHGQpAP49xVye2S4jFxbSbXU9ccEdxW9KVjknBSRY86P++//AHxRVT7XN/zxoro9ojn9izzGYJG45PuDV23YBAR+frWZqF0Jr912qCcYX04FXbRw6AMeAO3f0rymrM9WEvdNuyJVskZHqa34MGEMG6jPSuaSWSIrHswXICoT1/HtVuTXY9PRQ7hhjBAHA7U0upTqLY2YyR+8xnqKx9UvRawySy5ZQ3+qXlpGPQfStTQb+C4R/OKtuJ256CuN8R2l9Za0STK0EkjOjKCQv5VvTit0Zzu3Zl7TtR1G61t9KktYbXCkhXY569AMYrubJmgL2zx7SB0z0rjtKvJftC3kqm5ugPkPJA9jXV6f5rkyTqDcMTux0HtWspXaUTONKWrkX/IP/PSik3+1Facj7hZdzwubel3E7/MWbGfwrVS4ktFzEoy3BJ6CuYv9TSHyZEaQxluJDyAfcVvWN7FeW+CF+ZQRxknNcTXMrmvJy6FiPU3vmvIElmhcrtWeNQzk+oz0FYh8O3Fmoaa4meU5wJJAQR7+pro7GKW3GI0jbHUlf61bS1cyvc3LDdjKqBkU4y0sONG75ipodzLptwkLyfuyowT616XBJFdWxcFGcLz6ZryuWVpZPNKFVjfGO+MV2fh7UGK/MQ1tsPXrxW1JatGk1pcZdaxPZ3Wy5ttik8Oq8YrVtNYjKK4YPnpTZHXV12NAscYbEfPJHvWDPbNp04eJ8qjAMhOeDVSpuHvIj2ikrM6/+0G/uGis37R/00H/AH0aKn2xHIeTzWDsA0Y5z8wPRhTJJ44ZkaJDE44ZcYBreOyNd8jBQPXism/8S6dZHH+uk/AV7+OwGG5ubm5T5rBZniLKEo8xpafqcajGRhuPcVvpcRvaMc9q8xXX4ru9PnxxxI7YUoc5Pqa7DSLtDm3nPyMmA2fXpXzlWHJN22PpKFf2kE9mMvFZ5GKOyb+w71LYRzJmNpHwRkfNkk9qdqlhL5JhSeWJWXiSIgMPxrDtbG9C/ZZNQnmiHTc+D14JI5JqoPzNJOTOsvdeOn28EEEcl1dSEbhAufKU8BnbonI6N1o0XSNWuNEiutSnkkv5GbcSQFAzlRgdOKr2WmxQRxbzv2oFEYG1Ouc4GBn3rudO3SWih8c9vStrqUbGdnHVnLefq3/PutFdj9ki9vyorH2SH7VnkWqdq4fxD/rE/GiivTxv8Y+fwf8ACRlv/q7X/drv9L/497X/AHBRRXnVeh6uF+JnW3H/AB5p9ay5eqfhRRXPHc70bsPb6mur07/VH/eNFFb0iJlyiiitTI//2Q==",
                    "schaeuble.jpg",
                    "image/jpg"
                ), 1031);

            // Built the same way as the first image part. Only the embedded data and file name
            // differ.
            var answer2 = Veldabex.BizObjects.Tas.Questions.AnswerPartMapping.New();
            // The same Target value as the other images puts this part on the image side of the
            // mapping.
            answer2.Target = true; // targets only the image
            // This part is later paired with the second label, grp8, in cdcSpec0.
            answer2.AddMultilingualBinary(bin2);

            // Answer part 3: image (third)
            var bin3 = Veldabex.BizObjects.Tas.Questions.MultilingualBinary.New(
                Veldabex.BizObjects.Tas.Questions.Binary.New(
                    @"/9j/4AAQSkZJRgABAQEAYABgAAD/4QAWRXhpZgAASUkqAAgAAAAAAAAAAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCABBAEEDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD0SO3MiMySBFPcmqNzcWcUhRtWTd3VVHasPxLc3WxLK1Yhn5bPAribrQNX2G5luVt4+28gAj6k15kYrqeo5NfCd0viPTpbxreO48xQ3ksScHP/AOupL/VpbQmYcrgq2Oa8qjW2sZ9txcoZFOQY/X6mvQ/DwfVdDnbeZvKfYWbqcjj61o1YuErrY5jVfE2ps26ymVIx91GTJasGM6rqty0lxP5KZ+Zy+0flWvqmnXQ1NUgjQFiQR0xSaFoMmpakwvJjbwKSDIRjHsufu/XvVRl0MJRu2LBZLDHuSe5lDcl8NtqS01B1c7JSWzj754/Cq+seE2t9d8xNQeazzlWe6xgZzgDrn3q7p+kSLtBmll6EswHT69TRJcutyI69DT/tZv8Ans35UVN9kg9T/wB80Vnzs05EdHr9pJ+6mSNfMXuDXLz6bc398JJsW9pgBpyMyz/7Kk/cUH06ivRbC0uWt0t79dtwud3PHJ4/SotS06NoQoi3bfuqTipi2ma8qkjxu48H2aXp8u7M+GzhCzFsnOG7D04r1fwnpJ0rw+9vswCBtL8k8d6jsdFis2e9v0jjhiXKIoH4k+tdNC0Umn+cf3YkAYbj6ircnNhGCpnnV1aCfUpFkJBzkNTZbEEFUw+3jbnNaGphWvPllRe3BrPN6dKuFaeQSWztscnqhPQ/SixdlexBb6SrvzAIxnketa3lw2keFUA1aKQSJvQDB6c1n3jbUAwPzpWK5UkSfbk/2f8Avmis/A/yaKOUnQ9R10mOeCZcDIKt/Ss2N1IEs7Ak/oK1NdTzLRsclCGFcrqE/lRYBx1/Gqrx5ahlg5KcNTG8Za/5ds0cRyuQCgPUcZqtrfjWF547by5lVxmKTA2D2IyD+Nc9rQa6vY0P8Uij6c11UFrb3EUMckEcxXJG+MNjHTrSidE7dDhNY1C/lINpKkcrn74G/b9Kbb/2rqMKQ3Ibj/WyMAobB9K69vD8d1NNJ9kKtuI3rwBgVk3UUlqGJOAPStrLqYOLTuaWnyywE28rZCjKkn9KbdyseDVC1ut2JHbA+ozVm4ffHu4bFYy0ZSndEO4+tFQecvp/47RT5ibntWpNhCPbFcjqY3QsndRXUam/yVyOoSHeeetb4indKRxYSpyy5TkpIS16rkfdPyjHU1Hqniv+w4LpYXCTkKqEkHaCeSPeti4iWOEyE88tkdsVi6dolpqMs97c28c0iuDGrrkAY6Y9DXNBpbnoR1Zx114517VLZo1+3PAxJGxvvduT1FZdk/iSfMkETRxqeS5IH616TPc+HdNctNYRwzNy0aN8g/D61hz6umpznyYcRDhUA4FdD5UtEOdJr45FTTV1oEy3TQlWPKRg5+tdFBcK9ttLYIJyCOabaxPsVuRx1PFV7him44C5BOawcm2ZPTYl8+P++aKz/MP/AD0/SiqsydT3PU/9XXH33/H03+7RRXZX+A8+h/FMy7/5B0n+4aq+H/8Aj1P+e1FFeaz1InF+J/8AkIN9asaD95P9+iiun7I5bnVTff8A+BmsS9+8foaKKyW5BSooorQR/9k=",
                    "gabriel.jpg",
                    "image/jpg"
                ), 1031);

            // Third image part, built the same way as the others. In the specifications it is
            // paired with the first label, grp7.
            var answer3 = Veldabex.BizObjects.Tas.Questions.AnswerPartMapping.New();
            answer3.Target = true; // targets only the image
            // This binary also carries only the German locale entry.
            answer3.AddMultilingualBinary(bin3);

            // Answer part 4: image (fourth)
            var bin4 = Veldabex.BizObjects.Tas.Questions.MultilingualBinary.New(
                Veldabex.BizObjects.Tas.Questions.Binary.New(
                    @"/9j/4AAQSkZJRgABAQEAYABgAAD/4QAWRXhpZgAASUkqAAgAAAAAAAAAAAD/2wBDAAgGBgcGBQgHBwcJCQgKDBQNDAsLDBkSEw8UHRofHh0aHBwgJC4nICIsIxwcKDcpLDAxNDQ0Hyc5PTgyPC4zNDL/2wBDAQkJCQwLDBgNDRgyIRwhMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjIyMjL/wAARCABBAEEDASIAAhEBAxEB/8QAHwAAAQUBAQEBAQEAAAAAAAAAAAECAwQFBgcICQoL/8QAtRAAAgEDAwIEAwUFBAQAAAF9AQIDAAQRBRIhMUEGE1FhByJxFDKBkaEII0KxwRVS0fAkM2JyggkKFhcYGRolJicoKSo0NTY3ODk6Q0RFRkdISUpTVFVWV1hZWmNkZWZnaGlqc3R1dnd4eXqDhIWGh4iJipKTlJWWl5iZmqKjpKWmp6ipqrKztLW2t7i5usLDxMXGx8jJytLT1NXW19jZ2uHi4+Tl5ufo6erx8vP09fb3+Pn6/8QAHwEAAwEBAQEBAQEBAQAAAAAAAAECAwQFBgcICQoL/8QAtREAAgECBAQDBAcFBAQAAQJ3AAECAxEEBSExBhJBUQdhcRMiMoEIFEKRobHBCSMzUvAVYnLRChYkNOEl8RcYGRomJygpKjU2Nzg5OkNERUZHSElKU1RVVldYWVpjZGVmZ2hpanN0dXZ3eHl6goOEhYaHiImKkpOUlZaXmJmaoqOkpaanqKmqsrO0tba3uLm6wsPExcbHyMnK0tPU1dbX2Nna4uPk5ebn6Onq8vP09fb3+Pn6/9oADAMBAAIRAxEAPwD2yW2htkkdQMkdSc1g3RLqGAbaecngV0l3GXXhiB1yBXP3M9s8jecqqI8t+85FYVdzsw7tqY11J5RADAH61WPmzRZztUnBYnj8KhvtTtyylJk3exrMuNbWIqrNuz0O6uW0j0FONjTkeztXLSvJLIvQs2MfgKp3Gu21uvmzzrEpPAbvXG61rs5dwjbTjjHJ/KuaS5luJt9xLPg8gOVUH8zmrjRb1Zy1K6WiPW/NttYsJFimyrDnY/IPrXnl1Y3NnJqlhczTI6gOsgYkMhIwwq7oFzHBd74JYyrHaQrnOfyrodXgF7BZXgG4iQ2rMD0VuRn/AIEK6KT9m7HHVXtFc4nydW/5/v8Ax2iuuzH/AM+w/Kit/bGX1dnrfiaeVdHdYJNjucEjsK8M1stF57nVJ/LXh2RsD6ZOP0zXuGrWV1NmO2KgOhVnf7i/QdzXA6l4esdM0uSza1e5u5iZJZmTk5PQDsK5nPXU6qcLxtE8vs9ThjkVmSWRHJ2u0xB4H0rtodHgu9GW4HmmQYO1SG4/pVGPwlLcTJujS3tlPQjJ/AV6Zp2jQ2GnPtAP7nC5Ht1PvSnKMvhLpQkn7x4pr0SqssYNwtyjKQAMKV75PX8qoWmkwSTxTOpjMfBycbj64616Ne26vKXaJXCEjkdjUMEFipyksSjPQJk1KrWjZDlhLz1ZR0fQrdbpLqONo2Y8EEjn1x/Wusu7WS50HULW3ZmuEXzYt5z845qtDcRxnKhpPl4LcYPtWlZSBZyQflcZ/GohJt3ZrVoqEdDx7+1NR/59Lz/vk0V7btg/55/pRW3MjE7mdjuCjvXM+JBHbqXJ3Pjoa6Jn3Lvbt61xHjC74aUcccVdVJonDO0rnKav4kGmROy7TKeEVRk5ru9GMr+Eobq6nMss8Ac9CckZx+FeLyhr7Vld2+VGzk+teg2lt9lskeK4dTs42E456islBJXN3Uc5adDPvL6xBmWeRUU5ywPA+tcdcPCt81xpkrm1IGVOeue1WLqyjd5SxYYlPOOCOwIqpeX1pZWjySNtC4UYGSfYe9EadtgqVnJvQ0bTVVbaDJz6E11en3BK20m75dxU4NeaacHvZFElu0LEb13Hkj+ldlY3P2eBoSwwsgxmhxsQpuStI77ev95aK53+0YvWikTeJ6fdAQoyDgMMgf0rgPEo82zZAQT90GvOdG8X6jBr8OoyXlxdbF8popZmZWQ9QAT1r0LUJ4b2zgv7Zle1nIdG9s8g+4ratFpmOHmmjze9sbqORLaBykszcyEZ210tp4W8Q29oxn1aC9jJXyxLujEfP8QUjNXTpT32v27pjyQu7cOQa6S7jeBzFsJR15zWPPY66cIs841VbfzkRxFFJGDvECs+/wDBiRmq9tp9hMySSJJK8eCpmYAAjjhema2dR0iU3RlRAoY5ye/rSQWIhyC2aUp3RpGlZ7GPe2z292tyikoFIGOpqub4ebydqp8zMfQf/WroL1khtmyQdq4xmuc0qzW9bVJZFH2eGznkbPrsOP1q6Sc9zkxDUHoVf+E303/nq1FeX5+n5UV1+yRye0kd3pP3k+pr1vwh/wAkxtP+vi7/APRzUUUq+wsNua3hf/j0i/4F/OtzVuh+hoorgketS+I5bUP+PWH/AHTWIv3W+tFFT0OmW5i63/qH/wB0VF4e/wCRT17/AK85/wCTUUV2YY8fGbs8booorrOQ/9k=",
                    "jung.jpg",
                    "image/jpg"
                ), 1031);

            // Fourth image part, built the same way as the others. In the specifications it is
            // paired with the second label, grp8.
            var answer4 = Veldabex.BizObjects.Tas.Questions.AnswerPartMapping.New();
            answer4.Target = true; // targets only the image
            // After this line all four image parts exist, but none has been added to the question
            // yet.
            answer4.AddMultilingualBinary(bin4);

            // Grouped answer parts: SPD and CDU/CSU (Count=4)
            var grp7 = Veldabex.BizObjects.Tas.Questions.AnswerPartMapping.New();
            // The label text is added in German (1031) only, with no English translation.
            var spdtext = Veldabex.BizObjects.Tas.Questions.MultilingualText.New("SPD", 1031);
            grp7.AddMultilingualText(spdtext);
            // Target false places this part on the label side. Its Id is always the first argument
            // of AnswerMapping.New in the specifications below.
            grp7.Target = false;
            // Both labels are given the same Count of 4.
            grp7.Count = 4; // grouped answers

            // Second label, built in the same steps as the first. It differs only in its text, its
            // position and its CSS colours.
            var grp8 = Veldabex.BizObjects.Tas.Questions.AnswerPartMapping.New();
            var cducsutext = Veldabex.BizObjects.Tas.Questions.MultilingualText.New("CDU/CSU", 1031);
            // As with the first label, the text is German only.
            grp8.AddMultilingualText(cducsutext);
            grp8.Target = false;
            // The value matches grp7's Count, so the two labels are configured alike apart from
            // text and styling.
            grp8.Count = 4;

            // Add answer parts to question
            qpm.AddAnswerPart(answer1);
            qpm.AddAnswerPart(answer2);
            // answer4 is added before answer3. This insertion order matches their horizontal
            // positions set below: answer1 at 100px, answer2 at 200px, answer4 at 300px and
            // answer3 at 400px. So the list runs left to right.
            qpm.AddAnswerPart(answer4);
            qpm.AddAnswerPart(answer3);
            // The two labels are added after all four images, so the six parts are in the order
            // image, image, image, image, label, label.
            qpm.AddAnswerPart(grp7);
            qpm.AddAnswerPart(grp8);

            // Add layouts and offsets (absolute positions).
            // Top-level: 4 images across top row, 2 grouped parts below
            answer1.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            // All four images share a top of 150px and a 65 by 60 size. Their left positions are
            // 100px apart, leaving a 35px gap between neighbours; for example, answer1 ends at
            // 165px and answer2 starts at 200px.
            answer1.LayoutAbsoluteTop = "150px";
            answer1.LayoutAbsoluteLeft = "100px";
            answer1.LayoutWidth = "65px";
            answer1.LayoutHeight = "60px";
            // OffsetTop and OffsetLeft are plain integers rather than px strings. Every image gets
            // the same pair, 70 and -10.
            answer1.OffsetTop = 70;
            answer1.OffsetLeft = -10;

            // Same settings as answer1, moved 100px to the right.
            answer2.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            answer2.LayoutAbsoluteTop = "150px";
            answer2.LayoutAbsoluteLeft = "200px";
            answer2.LayoutWidth = "65px";
            answer2.LayoutHeight = "60px";
            answer2.OffsetTop = 70;
            answer2.OffsetLeft = -10;

            // answer3 gets the right-most slot at 400px, even though it was added to the question
            // after answer4.
            answer3.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            answer3.LayoutAbsoluteTop = "150px";
            answer3.LayoutAbsoluteLeft = "400px";
            answer3.LayoutWidth = "65px";
            answer3.LayoutHeight = "60px";
            answer3.OffsetTop = 70;
            answer3.OffsetLeft = -10;
            // answer4 is placed at 300px, between answer2 and answer3. This matches the order in
            // which the parts were added.
            answer4.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            answer4.LayoutAbsoluteTop = "150px";
            answer4.LayoutAbsoluteLeft = "300px";
            answer4.LayoutWidth = "65px";
            answer4.LayoutHeight = "60px";
            answer4.OffsetTop = 70;
            // After this line all four images have identical size, top position and offsets.
            answer4.OffsetLeft = -10;

            // The labels sit at a top of 300px, below the image row, whose bottom edge is at 150 +
            // 60 = 210px.
            grp7.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            grp7.LayoutAbsoluteTop = "300px";
            // Spans 150 to 230px horizontally, below the first two images, which together cover
            // 100 to 265px.
            grp7.LayoutAbsoluteLeft = "150px";
            grp7.LayoutWidth = "80px";
            grp7.LayoutHeight = "20px";
            // LayoutCss is a raw CSS declaration string. Under the default content-box sizing, the
            // 3px padding and 2px border add 10px to each dimension, so the label covers 90 by 30
            // pixels.
            grp7.LayoutCss = "border: 2px solid #000000; background-color: #ff0000; padding: 3px;";

            grp8.Layout = Veldabex.BizObjects.Tas.Questions.LayoutableElement.LayoutMode.Absolute;
            grp8.LayoutAbsoluteTop = "300px";
            // Spans 350 to 430px horizontally, below answer4 and answer3, which together cover 300
            // to 465px.
            grp8.LayoutAbsoluteLeft = "350px";
            grp8.LayoutWidth = "80px";
            grp8.LayoutHeight = "20px";
            // White text colour keeps the label readable on its black background. Border and
            // padding are the same as the first label's, so both labels have the same outer size.
            grp8.LayoutCss = "border: 2px solid #000000; background-color: #000000; color: #ffffff; padding: 3px;";

            // Add answer specifications to the question part mapping so resolver can evaluate correctness
            // SPD -> answer1 and answer3, CDU/CSU -> answer2 and answer4
            var spdSpec0 = Veldabex.BizObjects.Tas.Questions.AnswerMappingSpecification.New(
                Veldabex.BizObjects.Tas.Questions.AnswerMapping.New(grp7.Id, answer1.Id)
            );
            // Each specification wraps one AnswerMapping built from a label Id first and an image
            // Id second. The Ids are read from parts already added to the question, so the pairs
            // refer to its own parts.
            var cdcSpec0 = Veldabex.BizObjects.Tas.Questions.AnswerMappingSpecification.New(
                Veldabex.BizObjects.Tas.Questions.AnswerMapping.New(grp8.Id, answer2.Id)
            );

            // Second pairing for the first label. A label that belongs with two images appears in
            // two specifications, one per image.
            var spdSpec1 = Veldabex.BizObjects.Tas.Questions.AnswerMappingSpecification.New(
                Veldabex.BizObjects.Tas.Questions.AnswerMapping.New(grp7.Id, answer3.Id)
            );
            // Second pairing for the second label. Together with cdcSpec0 it links grp8 to answer2
            // and answer4.
            var cdcSpec1 = Veldabex.BizObjects.Tas.Questions.AnswerMappingSpecification.New(
                Veldabex.BizObjects.Tas.Questions.AnswerMapping.New(grp8.Id, answer4.Id)
            );

            // Specifications go straight into the AnswerSpecifications collection, not through an
            // Add method like the parts use. They are appended in alternating label order: first
            // label, second label, first label, second label.
            qpm.AnswerSpecifications.Add(spdSpec0);
            qpm.AnswerSpecifications.Add(cdcSpec0);
            qpm.AnswerSpecifications.Add(spdSpec1);
            // After this line the question holds four pairings: two for each label, one for each
            // image.
            qpm.AnswerSpecifications.Add(cdcSpec1);

            // The returned question holds the title, six answer parts with absolute layouts, and
            // four specifications.
            return qpm;
        }

    }
}
